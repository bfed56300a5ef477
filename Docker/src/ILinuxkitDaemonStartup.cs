/*
 * Declares daemon startup with a timeout and a cancellation token, and an optional wslDistroTask
 * that defaults to null.
 */
using Docker.Core.Di;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Docker
{
    [ImplementedBy(typeof(LinuxkitDaemonStartup))]
    public interface ILinuxkitDaemonStartup
    {
        Task StartAsync(TimeSpan timeout, CancellationToken cancellationToken, Task wslDistroTask = null);
    }
}
