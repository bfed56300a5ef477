/*
 * Sends HTTP requests over a named pipe to a backend API server and turns the replies into
 * licenses, mutagen info, feature maps and daemon configuration text. The constructor builds the
 * client behind a logging handler that also runs an exception interceptor, then queues a
 * background ping loop. Every request first calls WaitUntilReady, which blocks until that loop
 * signals; if the loop gave up, its error is thrown once and a fresh loop is queued. Some methods
 * log failures and return null or a fallback, while the ...Async methods and Post throw to the
 * caller; the async void ones report failures only to the log.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Docker.Core.Features;
using Docker.Core.Licensing;
using Docker.Core.Logging;
using Docker.Core.Mutagen;
using HttpOverStream.NamedPipe;
using Newtonsoft.Json;

namespace Docker.Core.GoBackend
{
    // GoBackendClient communicates with the go backend API server.
    // It is not ready until the server is able to start a listen on the pipe.
    public class GoBackendClient : IGoBackendClient
    {
        private readonly HttpClient _client;
        private readonly Logger _logger = new Logger(typeof(GoBackendClient));
        /// <summary>
        /// Last ping failure text, where empty means none is pending; WaitForServer writes it and
        /// WaitUntilReady reads and clears it, both while holding _pingLock.
        /// </summary>
        private string _pingError = "";
        private readonly object _pingLock = new object();
        /// <summary>
        /// Starts unset, so the first request blocks; it is set when the ping loop ends, whether it
        /// succeeded or timed out.
        /// </summary>
        private readonly ManualResetEvent _pingDone = new ManualResetEvent(false);

        public GoBackendClient()
        {
            // The handler chain logs each request and response, and its
            // HttpClientExceptionInterceptor raises HttpBadResponseException for non-success
            // responses.
            _client = new NamedPipeHttpClientBuilder("dockerBackendApiServer")
                .WithLogger(new LoggerAdapter(_logger))
                .WithDelegatingHandler(new LoggingMessageHandler(
                    nameof(GoBackendClient),
                    new HttpClientExceptionInterceptor()
                ))
                .Build();

            // The ping runs on a pool thread so that the constructor returns at once; requests
            // then wait for it through WaitUntilReady.
            ThreadPool.QueueUserWorkItem(WaitForServer);
        }

        // this method will continue to attempt a ping until it succeeds
        // if it's unsuccessful after 10 seconds it stores the last error
        // WaitUntilReady reports the stored error and clears it
        private void WaitForServer(object state)
        {
            // The lock is held for the whole loop, and WaitUntilReady takes the same lock after
            // the event, so it never reads _pingError while it is being written.
            lock (_pingLock)
            {
                // The deadline is fixed once per loop: a loop started at time T retries every 300
                // ms and gives up at the first failure seen after T plus 10 s.
                var giveUp = DateTime.Now.AddSeconds(10);
                // Server should come up in only a few seconds, so keep
                // retrying ping until it becomes available.
                while (true)
                {
                    string reason;
                    try
                    {
                        // Blocks on the task; a failure thrown by the send arrives wrapped in an
                        // AggregateException, which is handled below.
                        var result = _client.GetAsync("/ping").Result;
                        if (result.IsSuccessStatusCode)
                        {
                            _logger.Info($"backend API ready");
                            _pingDone.Set();
                            return;
                        }
                        reason = result.ReasonPhrase;
                    }
                    catch (AggregateException e)
                    {
                        // Uses the inner exception's message, because the wrapper's own message
                        // says nothing useful.
                        reason = e.InnerException.Message;
                    }
                    catch (Exception e)
                    {
                        reason = e.Message;
                    }

                    // This is checked only after a failed attempt, so at least one ping is always
                    // tried.
                    if (DateTime.Now > giveUp)
                    {
                        _pingError = "unable to ping backend API: " + reason;
                        _pingDone.Set();
                        return;
                    }
                    Thread.Sleep(300);
                }
            }
        }

        // WaitUntilReady ensures there is a pipe connection setup
        // WaitForServer would have stored an error if this check fails
        // In that case the error is thrown and waiting for the server starts again
        private void WaitUntilReady()
        {
            // Waits with no timeout until the ping loop has ended, either ready or having given
            // up.
            _pingDone.WaitOne();
            lock (_pingLock)
            {
                // Throws the stored error once, then clears it, resets the event and starts a new
                // ping loop, so the next call waits on a fresh attempt instead of failing at once.
                if (!string.IsNullOrWhiteSpace(_pingError))
                {
                    var error = new DockerException(_pingError);
                    _pingError = "";
                    _pingDone.Reset();
                    ThreadPool.QueueUserWorkItem(WaitForServer);

                    throw error;
                }
            }
        }

        /// <summary>
        /// Returns the license parsed from the backend's reply, or null on any failure, including a
        /// ping error, which is logged and not thrown.
        /// </summary>
        public async Task<License> RefreshLicense()
        {
            try
            {
                // WaitUntilReady runs synchronously before the first await, so the calling thread
                // blocks until the ping loop has finished.
                WaitUntilReady();
                var response = await _client.GetAsync("/license/refresh");
                var responseBody = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<License>(responseBody);
                }

                _logger.Error($"Error refreshing license: {responseBody}");
            }
            catch (Exception exc)
            {
                _logger.Error($"Error refreshing license: {exc}");
            }

            return null;
        }

        /// <summary>
        /// Fire-and-forget: because the method is async void it can't be awaited, and every
        /// failure, including a non-success status, ends up only in the log.
        /// </summary>
        public async void UpdateSynchronizedDirectories()
        {
            try
            {
                WaitUntilReady();
                var response = await _client.GetAsync("/synchronize/update");
                if (!response.IsSuccessStatusCode)
                {
                    throw new DockerException("Failed to update cache");
                }
            }
            catch (Exception exc)
            {
                _logger.Error($"Error updating synchronized directories: {exc}");
            }
        }

        /// <summary>
        /// On any failure it returns a MutagenInfo whose VmCacheSize is -1 instead of null.
        /// </summary>
        public async Task<MutagenInfo> GetMutagenInfo()
        {
            try
            {
                WaitUntilReady();
                var response = await _client.GetAsync("/synchronize/info");
                var responseBody = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<MutagenInfo>(responseBody);
                }

                _logger.Error($"Error getting mutagen info: {responseBody}");
            }
            catch (Exception exc)
            {
                _logger.Error($"Error getting mutagen info: {exc}");
            }

            return new MutagenInfo {VmCacheSize = -1};
        }

        /// <summary>
        /// Reads the same /features endpoint as GetFeaturesAsync but parses into
        /// ExperimentalFeature values, and logs failures and returns null instead of throwing.
        /// </summary>
        public async Task<Dictionary<string, ExperimentalFeature>> GetFeatures()
        {
            try
            {
                WaitUntilReady();
                var response = await _client.GetAsync("/features");
                var responseBody = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<Dictionary<string, ExperimentalFeature>>(responseBody);
                }

                _logger.Error($"Error refreshing features: {responseBody}");
            }
            catch (Exception exc)
            {
                _logger.Error($"Error refreshing features: {exc}");
            }

            return null;
        }

        /// <summary>
        /// Unlike GetFeatures, failures propagate to the caller; ConfigureAwait(false) lets the
        /// continuation run off the caller's context.
        /// </summary>
        public async Task<Dictionary<string, Feature>> GetFeaturesAsync()
        {
            WaitUntilReady();
            var response = await _client.GetAsync("/features").ConfigureAwait(false);
            var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new DockerException($"Failed to get features: {responseBody}");
            }

            return JsonConvert.DeserializeObject<Dictionary<string, Feature>>(responseBody);
        }

        /// <summary>
        /// Each engine has its own configuration: /daemon-config/linux or /daemon-config/windows;
        /// /daemon-config/unknown stands for all of them.
        /// </summary>
        private static string DaemonConfigPath(ContainerEngineMode mode) => "/daemon-config/" + mode.ToString().ToLowerInvariant();

        /// <summary>
        /// Returns the reply body as raw text without parsing it, and throws DockerException
        /// carrying that body on failure.
        /// </summary>
        public async Task<string> GetDaemonConfigAsync(ContainerEngineMode mode)
        {
            WaitUntilReady();
            // For example, a mode whose name is Windows requests /daemon-config/windows.
            var response = await _client.GetAsync(DaemonConfigPath(mode)).ConfigureAwait(false);
            var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new DockerException($"Failed to get daemon configuration: {responseBody}");
            }

            return responseBody;
        }

        /// <summary>
        /// Sends json unchanged as UTF-8 application/json content; the string is not validated
        /// here.
        /// </summary>
        public async Task SaveDaemonConfigAsync(ContainerEngineMode mode, string json)
        {
            WaitUntilReady();
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await _client.PostAsync(DaemonConfigPath(mode), content).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new DockerException($"Failed to save daemon configuration: {await response.Content.ReadAsStringAsync().ConfigureAwait(false)}");
            }
        }

        /// <summary>
        /// Sends a DELETE to the mode's config path, and on failure throws with the reply body as
        /// the message.
        /// </summary>
        public async Task DeleteDaemonConfigAsync(ContainerEngineMode mode)
        {
            WaitUntilReady();
            var response = await _client.DeleteAsync(DaemonConfigPath(mode)).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new DockerException($"Failed to delete daemon configuration: {await response.Content.ReadAsStringAsync().ConfigureAwait(false)}");
            }
        }

        /// <summary>
        /// The anonymous object serialises to a body with fields named score and message.
        /// </summary>
        public void NpsSubmit(int score, string message)
        {
            Post("/nps/submit", new { score, message });
        }

        public void NpsDismiss()
        {
            // An empty anonymous object posts {} as the body.
            Post("/nps/dismiss", new { });
        }

        /// <summary>
        /// Synchronous: it blocks on .Result, so a failure from the send surfaces as an
        /// AggregateException, while a non-success status throws DockerException naming the status
        /// code.
        /// </summary>
        private void Post(string path, object body)
        {
            WaitUntilReady();
            var response = _client.PostAsJsonAsync(path, body).Result;
            if (!response.IsSuccessStatusCode)
            {
                throw new DockerException($"POST {path} failed: {response.StatusCode}");
            }
        }

        /// <summary>
        /// When reason is null, the error field is sent as null; failures are only logged.
        /// </summary>
        public async void Sigterm(Exception reason)
        {
            try
            {
                WaitUntilReady();
                var response = await _client.PostAsJsonAsync("/sigterm", new { error = reason?.Message });
                if (!response.IsSuccessStatusCode)
                {
                    throw new DockerException($"Failed to stop the backend {response}");
                }
            }
            catch (Exception exc)
            {
                _logger.Error($"Error stopping the backend: {exc}");
            }
        }

        public async void NewLoginInfo(DockerHubInfo info)
        {

            try
            {
                WaitUntilReady();
                // The body uses DockerHubInfo's JSON names baseURL, id and token.
                var response = await _client.PostAsJsonAsync("/hub-login", info);
                if (!response.IsSuccessStatusCode) {
                    throw new DockerException($"Failed to send new login {response}");
                }
            }
            catch (Exception exc)
            {
                _logger.Error($"Error sending new login: {exc}");
            }
        }
    }
}
