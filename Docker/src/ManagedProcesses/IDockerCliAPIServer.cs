/*
 * Declares synchronous start and stop for the server, bound to DockerCliAPIServer.
 */
using Docker.Core.Di;

namespace Docker.ManagedProcesses
{
    [ImplementedBy(typeof(DockerCliAPIServer))]
    public interface IDockerCliAPIServer
    {
        void Start();

        void Stop();
    }
}
