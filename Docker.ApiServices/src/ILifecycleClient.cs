/*
 * Contract for the lifecycle server: waiting until it answers pings within a timeout, optionally
 * alongside a WSL distro task, pinging it, starting Docker and resuming the VM, all cancellable.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Docker.Core.Di;

namespace Docker.ApiServices
{
    [ImplementedBy(typeof(LifecycleClient))]
    public interface ILifecycleClient
    {
        Task WaitForServerUpAsync(TimeSpan pingTimeout, CancellationToken cancellationToken, Task wslDistroTask = null);
        Task PingAsync(CancellationToken cancellationToken);
        Task DockerStartAsync(CancellationToken cancellationToken);
        Task VMResumeAsync(CancellationToken cancellationToken);
    }
}
