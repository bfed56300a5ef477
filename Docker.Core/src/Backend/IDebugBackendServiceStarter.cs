/*
 * Exposes a single Run operation that receives the name of a pipe.
 */
namespace Docker.Core.Backend
{
    public interface IDebugBackendServiceStarter
    {
        void Run(string pipeName);
    }
}
