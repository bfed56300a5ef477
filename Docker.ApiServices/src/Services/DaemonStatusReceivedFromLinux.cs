/*
 * Immutable value carrying a container engine status, raised through a mediator when the daemon
 * reports one.
 */
using Docker.Core;

namespace Docker.ApiServices.Services
{
    public struct DaemonStatusReceivedFromLinux
    {
        public ContainerEngineStatus Status { get; }

        public DaemonStatusReceivedFromLinux(ContainerEngineStatus status)
        {
            Status = status;
        }
    }
}
