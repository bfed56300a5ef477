/*
 * Declares synchronous start and stop for the process, bound to GoBackendProcess.
 */
using Docker.Core.Di;

namespace Docker.ManagedProcesses
{
    [ImplementedBy(typeof(GoBackendProcess))]
    public interface IGoBackendProcess
    {
        void Start();

        void Stop();
    }
}
