/*
 * Client that turns each backend operation into one HTTP request over a named-pipe transport. The
 * pipe name is resolved once, lazily, and shared by every call. Each public method builds a fresh
 * HttpClient, sends a single request to a relative path and disposes the client on return. Calls
 * with no result check success with EnsureSuccessStatusCode, and calls that return a value
 * deserialize the JSON response body.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Docker.Core.Features;
using Docker.Core.Logging;
using HttpOverStream.NamedPipe;

namespace Docker.Core.BackendAPI
{
    public class BackendAPIClient : IBackendAPIClient
    {
        /// <summary>
        /// Holds the task that resolves the pipe name; every request awaits this same task, so the
        /// result or a failure of the first resolution is seen by all later calls.
        /// </summary>
        private readonly Lazy<Task<string>> _pipeTask;
        private readonly ILogger _logger = new Logger(typeof(BackendAPIClient));

        public BackendAPIClient(IBackendAPIPipeResolver pipeResolver)
        {
            // The true flag makes Lazy thread-safe, so ResolvePipeAsync runs at most once even
            // when several requests start at the same moment.
            _pipeTask = new Lazy<Task<string>>(pipeResolver.ResolvePipeAsync, true);
        }

        /// <summary>
        /// Awaits the shared pipe name, then wires a logging handler that wraps the exception
        /// interceptor, so every request made through the returned client passes through both.
        /// </summary>
        private async ValueTask<HttpClient> CreateSystemHttpClientAsync()
        {
            var pipeServerName = await _pipeTask.Value.ConfigureAwait(false);
            var client = new NamedPipeHttpClientBuilder(pipeServerName)
                .WithLogger(new LoggerAdapter(_logger))
                .WithDelegatingHandler(new LoggingMessageHandler("BackendAPIClient", new HttpClientExceptionInterceptor()))
                .Build();
            // Relative paths such as "hyperv/start" in the methods below are resolved against this
            // base address.
            client.BaseAddress = new Uri(@"http://backend/");
            return client;
        }

        public async Task<FeatureCheckResult> CheckFeaturesAsync(CancellationToken cancellationToken,
            params Feature[] features)
        {
            // The client is disposed when the method returns, after the response has been awaited
            // and read.
            using var client = await CreateSystemHttpClientAsync().ConfigureAwait(false);
            // With an empty params array the body is an empty JSON array; the response is
            // deserialized into a FeatureCheckResult.
            return await client.PostJsonWithJsonResponseAsync<FeatureCheckResult>("windowsfeatures/check", features, cancellationToken).ConfigureAwait(false);
        }

        public async Task UpdateHostsAsync(CancellationToken cancellationToken)
        {
            using var client = await CreateSystemHttpClientAsync().ConfigureAwait(false);
            // A null content sends a POST with no body; the response is disposed at method end
            // without its body being read.
            using var response = await client.PostAsync("dns/refresh-hosts", null, cancellationToken).ConfigureAwait(false);
            // A non-2xx status throws HttpRequestException, so the caller sees a backend failure
            // as an exception and not as a return value.
            response.EnsureSuccessStatusCode();
        }

        public async Task StartWindowsContainersAsync(Settings settings, string daemonJSON, string userCertsDir, CancellationToken cancellationToken)
        {
            using var client = await CreateSystemHttpClientAsync().ConfigureAwait(false);
            // Settings, the daemon JSON text and the certificate directory travel together in one
            // request body.
            using var response = await client
                .PostAsJsonAsync("windowscontainers/start", new WindowsContainerStartRequest { Settings = settings, DaemonJSON = daemonJSON, UserCertsDirectory = userCertsDir }, cancellationToken)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
        }

        public async Task StopWindowsContainersAsync(CancellationToken cancellationToken)
        {
            using var client = await CreateSystemHttpClientAsync().ConfigureAwait(false);
            using var response = await client.PostAsync("windowscontainers/stop", null, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
        }

        public async Task DestroyWindowsContainersAsync(Settings settings, CancellationToken cancellationToken)
        {
            using var client = await CreateSystemHttpClientAsync().ConfigureAwait(false);
            using var response = await client.PostAsJsonAsync("windowscontainers/destroy", settings, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
        }

        public async Task<bool> IsWindowsContainersServiceRunningAsync(CancellationToken cancellationToken)
        {
            using var client = await CreateSystemHttpClientAsync().ConfigureAwait(false);
            // The response body must be a JSON boolean, which becomes the return value.
            return await client.GetJsonAsync<bool>("windowscontainers/is-running", cancellationToken).ConfigureAwait(false);
        }

        public async Task CreateHyperVVMAsync(Settings settings, CancellationToken cancellationToken)
        {
            using var client = await CreateSystemHttpClientAsync().ConfigureAwait(false);
            using var response = await client
                .PostAsJsonAsync("hyperv/create", new CreateVMRequest { Settings = settings }, cancellationToken)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
        }

        public async Task<string> StartHyperVVMAsync(Settings settings, CancellationToken cancellationToken)
        {
            using var client = await CreateSystemHttpClientAsync().ConfigureAwait(false);
            // The response body is parsed as a JSON string and returned unchanged to the caller.
            return await client.PostJsonWithJsonResponseAsync<string>("hyperv/start", settings, cancellationToken).ConfigureAwait(false);
        }

        public async Task StopHyperVVMAsync(CancellationToken cancellationToken)
        {
            using var client = await CreateSystemHttpClientAsync().ConfigureAwait(false);
            using var response = await client.PostAsync("hyperv/stop", null, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
        }

        public async Task CheckHypervisorEnabled(CancellationToken cancellationToken)
        {
            using var client = await CreateSystemHttpClientAsync().ConfigureAwait(false);
            // The outcome is reported only through the status code: success returns nothing and
            // any other status throws.
            using var response = await client.GetAsync("hyperv/check-virtualization", cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
        }

        public async Task DestroyHyperVVMAsync(Settings settings, bool keepDisk, CancellationToken cancellationToken)
        {
            using var client = await CreateSystemHttpClientAsync().ConfigureAwait(false);
            using var response = await client
                .PostAsJsonAsync("hyperv/destroy", new DestroyVMRequest { Settings = settings, KeepDisk = keepDisk }, cancellationToken)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
        }

        public async Task<string> MigrateDiskPathAsync(string oldDiskPath)
        {
            using var client = await CreateSystemHttpClientAsync().ConfigureAwait(false);
            // No cancellation token is passed here or in the methods below, so these requests are
            // bounded only by the client's own timeout.
            return await client.PostJsonWithJsonResponseAsync<string>("migrate/disk-path", oldDiskPath).ConfigureAwait(false);
        }

        public async Task<long> TryGetVhdxSize(string path)
        {
            using var client = await CreateSystemHttpClientAsync().ConfigureAwait(false);
            // EscapeDataString keeps the path as one query value; for example "C:\a b.vhdx" is
            // sent as "C%3A%5Ca%20b.vhdx".
            return await client.GetJsonAsync<long>("hyperv/vhdx-size?path=" + Uri.EscapeDataString(path)).ConfigureAwait(false);
        }

        public async Task EnableVersionPackAsync(string version, Settings settings)
        {
            using var client = await CreateSystemHttpClientAsync().ConfigureAwait(false);
            // The body pairs the requested version with the current settings.
            using var response = await client.PostAsJsonAsync("versionpack/enable", new EnableVersionPackModel
            {
                Settings = settings,
                Version = version
            }).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
        }

        public async Task ToggleUseCloudCliAsync(bool enable)
        {
            using var client = await CreateSystemHttpClientAsync().ConfigureAwait(false);
            // The body carries only the enable flag.
            using var response = await client.PostAsJsonAsync("cloudcli/toggle", new UseCloudCliRequest
            {
                Enable = enable
            }).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
        }

        public async Task MigrateAppAsync()
        {
            using var client = await CreateSystemHttpClientAsync().ConfigureAwait(false);
            using var response = await client.PostAsync("migrate/app", null).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
        }

        public async Task MoveHyperVDataFolderAsync(string fromDir, string toDir)
        {
            using var client = await CreateSystemHttpClientAsync().ConfigureAwait(false);
            // Both the source and the destination directory go in one request body.
            using var response = await client.PostAsJsonAsync("hyperv/move-data-folder", new MoveDataFolderRequest
            {
                OldDir = fromDir,
                NewDir = toDir
            }).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
        }

        public async Task StartWindowsDaemonProtectedProxyAsync(Settings settings)
        {
            using var client = await CreateSystemHttpClientAsync().ConfigureAwait(false);
            // Settings are posted directly as the body, without a wrapper object.
            using var response = await client.PostAsJsonAsync("windowscontainers/start-protected-proxy", settings)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
        }

        public async Task StopWindowsDaemonProtectedProxyAsync()
        {
            using var client = await CreateSystemHttpClientAsync().ConfigureAwait(false);
            using var response = await client.PostAsync("windowscontainers/stop-protected-proxy", null)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
        }
    }
}
