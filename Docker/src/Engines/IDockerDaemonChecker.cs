/*
 * Declares an async daemon check that gets a callback reporting whether the daemon process still
 * runs, plus cancellation.
 */
using Docker.Core.Di;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Docker.Engines
{
    [ImplementedBy(typeof(DockerDaemonChecker))]
    public interface IDockerDaemonChecker
    {
        Task CheckAsync(Func<Task<bool>> isDaemonProcessStillRunningAsync, CancellationToken cancellationToken);
    }
}
