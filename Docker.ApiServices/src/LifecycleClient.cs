/*
 * Wraps HTTP calls to a server on a named pipe: a ping, an engine start and a resume notice, each
 * sent through SendAsync, which turns any non-success reply into a LifecycleServerException.
 * WaitForServerUpAsync reuses the ping in a retry loop until it answers, a deadline passes, the
 * token is cancelled or a watched task completes. One HttpClient, built once in the constructor,
 * serves every call.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Docker.Core;
using HttpOverStream.NamedPipe;

namespace Docker.ApiServices
{
    /// <summary>
    /// Talks to the lifecycle server inside the Linux VM: waits for it to answer, starts the
    /// engine there, and tells it that the host has resumed.
    /// </summary>
    public class LifecycleClient : ILifecycleClient
    {
        public const string PipeName = "dockerLifecycleServer";
        /// <summary>
        /// Pause between failed pings; with a 10 s timeout and pings that fail at once, this gives
        /// roughly twenty attempts.
        /// </summary>
        private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(500);

        private readonly HttpClient _client;
        private readonly ILogger _logger = new Logger(typeof(LifecycleClient));

        public LifecycleClient()
        {
            _client = new NamedPipeHttpClientBuilder(PipeName)
                .WithLogger(new LoggerAdapter(_logger))
                .WithNamedPipeConnectionTimeout(TimeSpan.FromSeconds(2))
                .Build();
        }

        /// <summary>
        /// Pings until the server answers. Throws when the time is up or the distro task (if any)
        /// ended first.
        /// </summary>
        public async Task WaitForServerUpAsync(TimeSpan pingTimeout, CancellationToken cancellationToken, Task wslDistroTask = null)
        {
            var deadline = DateTime.UtcNow + pingTimeout;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Checked before every ping, so a completed distro task ends the wait at once
                // instead of at the deadline; a null task skips the check.
                if (wslDistroTask?.IsCompleted == true)
                {
                    throw new LifecycleServerException("The distro stopped before the lifecycle server came up");
                }
                // When the token is cancelled, the filter skips this catch, so the failure
                // propagates as it is instead of being retried.
                try
                {
                    await PingAsync(cancellationToken).ConfigureAwait(false);
                    return;
                }
                catch (Exception e) when (!cancellationToken.IsCancellationRequested)
                {
                    // Checked only after a failed ping, so a last attempt that starts just before
                    // the deadline still runs to its end.
                    if (DateTime.UtcNow >= deadline)
                    {
                        throw new LifecycleServerException($"The lifecycle server did not answer within {pingTimeout}: {e.Message}", e);
                    }
                }
                await Task.Delay(RetryDelay, cancellationToken).ConfigureAwait(false);
            }
        }

        public Task PingAsync(CancellationToken cancellationToken) => SendAsync(HttpMethod.Get, "/ping", cancellationToken);

        public Task DockerStartAsync(CancellationToken cancellationToken) => SendAsync(HttpMethod.Post, "/docker/start", cancellationToken);

        public Task VMResumeAsync(CancellationToken cancellationToken) => SendAsync(HttpMethod.Post, "/vm/resume", cancellationToken);

        private async Task SendAsync(HttpMethod method, string path, CancellationToken cancellationToken)
        {
            using (var request = new HttpRequestMessage(method, path))
            using (var response = await _client.SendAsync(request, cancellationToken).ConfigureAwait(false))
            {
                // A non-success reply becomes an exception with method, path, numeric status and
                // body, for example "POST /docker/start: 500 ..."; on success the body is left
                // unread.
                if (!response.IsSuccessStatusCode)
                {
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    throw new LifecycleServerException($"{method} {path}: {(int)response.StatusCode} {body}");
                }
            }
        }
    }

    /// <summary>
    /// An error from the VM's lifecycle server, or its absence.
    /// </summary>
    public class LifecycleServerException : Exception
    {
        public LifecycleServerException()
        {
        }

        public LifecycleServerException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }
}
