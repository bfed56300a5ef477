/*
 * Polls the daemon by requesting /containers/json once per second until a request succeeds, for up
 * to a timeout that defaults to two minutes. After each failed request it asks the caller whether
 * the daemon process is still alive, and throws DockerException if it is not or if the timeout has
 * passed. Cancellation is checked at the top of each round and during the delay.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Docker.Core;

namespace Docker.Engines
{
    public class DockerDaemonChecker : IDockerDaemonChecker
    {
        private readonly IDockerDaemonClient _client;
        private readonly TimeSpan _timeout;
        private readonly ILogger _logger = new Logger(typeof(DockerDaemonChecker));

        public DockerDaemonChecker(IDockerDaemonClient pinger)
        : this(pinger, TimeSpan.FromMinutes(2))
        {
        }

        /// <summary>
        /// Internal overload lets the timeout be set directly instead of the two-minute default.
        /// </summary>
        internal DockerDaemonChecker(IDockerDaemonClient pinger, TimeSpan timeout)
        {
            _client = pinger;
            _timeout = timeout;
        }

        public async Task CheckAsync(
            Func<Task<bool>> isDaemonProcessStillRunningAsync,
            CancellationToken cancellationToken)
        {
            var error = "Docker daemon is not running";
            var sw = Stopwatch.StartNew();

            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    // The response body is ignored: success of the call alone means ready, and any
                    // exception counts as not ready.
                    await _client.GetAsync("/containers/json");
                    _logger.Info("Docker daemon is running");
                    break;
                }
                catch (Exception ex)
                {
                    _logger.Error("Docker daemon is not running: " + ex.Message);
                }

                // The liveness check comes before the timeout check, so a dead process fails at
                // once rather than waiting out the timeout.
                var isRunning = await isDaemonProcessStillRunningAsync().ConfigureAwait(false);
                if (!isRunning)
                {
                    throw new DockerException(error);
                }

                // Elapsed time is checked only after an attempt, so at least one request is made
                // even with a zero timeout.
                if (sw.Elapsed > _timeout)
                {
                    throw new DockerException(error);
                }

                // Passing the token lets cancellation end the wait early with
                // TaskCanceledException.
                await Task.Delay(1000, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
