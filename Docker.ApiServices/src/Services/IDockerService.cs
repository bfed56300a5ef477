/*
 * Reads and writes the engine state as an EngineStateNotification. Implemented by DockerService.
 */
using Docker.ApiServices.EngineStatus;
using Docker.Core.Di;

namespace Docker.ApiServices.Services
{
    [ImplementedBy(typeof(DockerService))]
    public interface IDockerService
    {
        EngineStateNotification GetState();
        void SetState(EngineStateNotification notification);
    }
}
