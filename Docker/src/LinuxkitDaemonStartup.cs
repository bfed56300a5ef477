/*
 * Starts the Docker daemon inside the Linux VM and waits for it to become ready. StartAsync sends
 * the start request and then waits for the next status message from Linux, a timeout, or the end
 * of an optional WSL distro task. On a Started status it hands over to the daemon checker, which
 * calls StillRunningCallback to learn whether the distro is still up. Every other outcome ends in
 * an exception.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Docker.ApiServices;
using Docker.ApiServices.Services;
using Docker.Core;
using Docker.Engines;

namespace Docker
{
    public class LinuxkitDaemonStartup : ILinuxkitDaemonStartup
    {
        private readonly ILifecycleClient _lifecycleClient;
        private readonly IDockerDaemonChecker _dockerDaemonChecker;
        private readonly AsyncEventStream<DaemonStatusReceivedFromLinux> _statusFromLinuxStream;
        private readonly ILogger _logger = new Logger(typeof(LinuxkitDaemonStartup));

        public LinuxkitDaemonStartup(Mediator<DaemonStatusReceivedFromLinux> statusFromLinux,
            ILifecycleClient lifecycleClient,
            IDockerDaemonChecker dockerDaemonChecker)
        {
            _statusFromLinuxStream = statusFromLinux.ToAsyncEventStream();
            _lifecycleClient = lifecycleClient;
            _dockerDaemonChecker = dockerDaemonChecker;
        }

        public async Task StartAsync(TimeSpan timeout, CancellationToken cancellationToken, Task? wslDistroTask = null)
        {
            // Current is read before the start request is sent, and its Next is the task the wait
            // below completes on.
            var currentLinuxStatus = _statusFromLinuxStream.Current;

            await _lifecycleClient.DockerStartAsync(cancellationToken).ConfigureAwait(false);

            var timeoutTask = Task.Delay(timeout, cancellationToken);
            var allTasksToWait = new List<Task> {currentLinuxStatus.Next, timeoutTask};
            if (wslDistroTask != null)
            {
                allTasksToWait.Add(wslDistroTask);
            }

            // Whichever task finishes first decides the outcome: the distro task ending means the
            // distro stopped, the delay ending means a timeout or cancellation, and only the
            // status task lets startup continue.
            var waitResult = await Task.WhenAny(allTasksToWait).ConfigureAwait(false);
            if (waitResult == wslDistroTask)
            {
                throw new InvalidOperationException("distro stopped unexpectedly");
            }

            if (waitResult != currentLinuxStatus.Next)
            {
                // Task.Delay is only cancelled through the caller's token, so a timer of the full
                // timeout stays pending even when the status arrives first.
                cancellationToken.ThrowIfCancellationRequested();
                throw new TimeoutException("Timed out while wait for Docker service to be ready");
            }

            // Next has completed at this point, so reading Result does not block.
            var status = currentLinuxStatus.Next.Result.Value;
            _logger.Info($"Received status {status.Status}");

            // Only Started continues to the daemon check; Failed, Unknown and any other status
            // raise a DockerException whose message names the case.
            switch (status.Status)
            {
                case ContainerEngineStatus.Started:
                    try
                    {
                        await _dockerDaemonChecker.CheckAsync(() => StillRunningCallback(wslDistroTask), cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Docker Daemon checker failed with: " + ex.Message);
                        throw;
                    }
                    break;

                case ContainerEngineStatus.Failed:
                    throw new DockerException("Failed to start");
                case ContainerEngineStatus.Unknown:
                    throw new DockerException("No answer from VM, aborting");
                default:
                    throw new DockerException($"Unexpected status {status.Status}");
            }
        }

        /// <summary>
        /// With no distro task there is nothing to watch, so this returns true; otherwise it
        /// returns wslDistroTask.IsPending().
        /// </summary>
        public Task<bool> StillRunningCallback(Task? wslDistroTask)
        {
            if (wslDistroTask == null)
            {
                return Task.FromResult(true);
            }

            return Task.FromResult(wslDistroTask.IsPending());
        }
    }
}
