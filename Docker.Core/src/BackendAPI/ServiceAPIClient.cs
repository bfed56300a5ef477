using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Docker.Core.Backend;
using Docker.Core.Features;
using Docker.Core.IPC;
using Docker.Core.Logging;
using HttpOverStream;
using HttpOverStream.NamedPipe;
using Microsoft.VisualBasic.Devices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Logger = Docker.Core.Logging.Logger;
using Docker.Core.Di;
using HttpOverStream.Logging;

namespace Docker.Core.BackendAPI
{
    /// <summary>
    /// The attribute names ServiceAPIClient as the implementation of this interface.
    /// </summary>
    [ImplementedBy(typeof(ServiceAPIClient))]
    public interface IServiceAPIClient
    {
        /// <summary>
        /// Posts the features as a JSON body; calling with no features posts an empty array.
        /// </summary>
        Task<FeatureCheckResult> CheckFeaturesAsync(CancellationToken cancellationToken, params WindowsFeature[] windowsFeatures);

        Task UpdateHostsAsync(CancellationToken cancellationToken);

        Task StartWindowsContainersAsync(Settings settings, string daemonJSON, string userCertsDir, CancellationToken cancellationToken);

        Task StopWindowsContainersAsync(CancellationToken cancellationToken);

        Task DestroyWindowsContainersAsync(Settings settings, CancellationToken cancellationToken);

        Task<bool> IsWindowsContainersServiceRunningAsync(CancellationToken cancellationToken);

        Task CreateHyperVVMAsync(Settings settings, CancellationToken cancellationToken);

        Task<string> StartHyperVVMAsync(Settings settings, CancellationToken cancellationToken);

        Task StopHyperVVMAsync(CancellationToken cancellationToken);

        Task<CheckVirtualizationResult> CheckHypervisorEnabled(CancellationToken cancellationToken);

        Task DestroyHyperVVMAsync(Settings settings, bool keepDisk, CancellationToken cancellationToken);

        Task MoveHyperVDataFolderAsync(string fromDir, string toDir);
    }

    public class ServiceAPIClient : IServiceAPIClient
    {
        /// <summary>
        /// Holds the resolver's task rather than a pipe name, so concurrent first callers share one
        /// resolution, and a failed resolution stays cached and is not retried by this client.
        /// </summary>
        private readonly Lazy<Task<string>> _pipeTask;
        private readonly ILogger _logger = new Logger(typeof(ServiceAPIClient));

        public ServiceAPIClient(IBackendAPIPipeResolver pipeResolver)
        {
            // Passing the method group delays ResolvePipeAsync, and whatever service checks it
            // performs, until the first request.
            _pipeTask = new Lazy<Task<string>>(pipeResolver.ResolvePipeAsync);
        }

        /// <summary>
        /// Waits for the shared pipe name, then builds a client that stops trying to connect to the
        /// pipe after 10 seconds; the caller owns and disposes the result.
        /// </summary>
        private async ValueTask<HttpClient> CreateSystemHttpClientAsync()
        {
            var serviceAPIPipe = await _pipeTask.Value.ConfigureAwait(false);
            var client = new NamedPipeHttpClientBuilder(serviceAPIPipe)
                .WithLogger(new LoggerAdapter(_logger))
                .WithDelegatingHandler(new Client("ServiceAPIClient", "ServiceAPI"))
                .WithNamedPipeConnectionTimeout(TimeSpan.FromSeconds(10))
                .Build();
            // The host only turns relative paths such as hyperv/start into absolute request URIs.
            client.BaseAddress = new Uri("http://backend/");
            return client;
        }

        public async Task<FeatureCheckResult> CheckFeaturesAsync(CancellationToken cancellationToken, params WindowsFeature[] windowsFeatures)
        {
            // The using block disposes the per-call client even when the request throws or is
            // cancelled.
            using (var client = await CreateSystemHttpClientAsync().ConfigureAwait(false))
            {
                return await client.PostJsonWithJsonResponseAsync<FeatureCheckResult>("windowsfeatures/check", windowsFeatures, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task UpdateHostsAsync(CancellationToken cancellationToken)
        {
            using (var client = await CreateSystemHttpClientAsync().ConfigureAwait(false))
            {
                // Posts with no body; a non-success status throws HttpRequestException.
                var response = await client.PostAsync("dns/refresh-hosts", null, cancellationToken).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
            }
        }

        public async Task StartWindowsContainersAsync(Settings settings, string daemonJSON, string userCertsDir, CancellationToken cancellationToken)
        {
            using (var client = await CreateSystemHttpClientAsync().ConfigureAwait(false))
            {
                // Settings, daemon JSON text and the user certificate directory travel together in
                // one request body.
                var response = await client.PostAsJsonAsync("windowscontainers/start", new WindowsContainerStartRequest
                {
                    Settings = settings,
                    DaemonJSON = daemonJSON,
                    UserCertsDirectory = userCertsDir
                }, cancellationToken).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
            }
        }

        public async Task StopWindowsContainersAsync(CancellationToken cancellationToken)
        {
            using (var client = await CreateSystemHttpClientAsync().ConfigureAwait(false))
            {
                // Same shape as UpdateHostsAsync: an empty POST where only the status is checked.
                var response = await client.PostAsync("windowscontainers/stop", null, cancellationToken).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
            }
        }

        public async Task DestroyWindowsContainersAsync(Settings settings, CancellationToken cancellationToken)
        {
            using (var client = await CreateSystemHttpClientAsync().ConfigureAwait(false))
            {
                // Here the settings object itself is the body, with no wrapper request.
                var response = await client.PostAsJsonAsync("windowscontainers/destroy", settings, cancellationToken).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
            }
        }

        public async Task<bool> IsWindowsContainersServiceRunningAsync(CancellationToken cancellationToken)
        {
            using (var client = await CreateSystemHttpClientAsync().ConfigureAwait(false))
            {
                // The service's answer is read as a JSON boolean.
                return await client.GetJsonAsync<bool>("windowscontainers/is-running", cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task CreateHyperVVMAsync(Settings settings, CancellationToken cancellationToken)
        {
            using (var client = await CreateSystemHttpClientAsync().ConfigureAwait(false))
            {
                // Settings are wrapped in a CreateVMRequest, unlike hyperv/start, which posts them
                // bare.
                var response = await client.PostAsJsonAsync("hyperv/create", new CreateVMRequest { Settings = settings}, cancellationToken).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
            }
        }

        public async Task<string> StartHyperVVMAsync(Settings settings, CancellationToken cancellationToken)
        {
            using (var client = await CreateSystemHttpClientAsync().ConfigureAwait(false))
            {
                // Returns the string the service sends back as its JSON response.
                return await client.PostJsonWithJsonResponseAsync<string>("hyperv/start", settings, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task StopHyperVVMAsync(CancellationToken cancellationToken)
        {
            using (var client = await CreateSystemHttpClientAsync().ConfigureAwait(false))
            {
                // Empty POST; only the status code is checked.
                var response = await client.PostAsync("hyperv/stop", null, cancellationToken).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
            }
        }

        public async Task<CheckVirtualizationResult> CheckHypervisorEnabled(CancellationToken cancellationToken)
        {
            using (var client = await CreateSystemHttpClientAsync().ConfigureAwait(false))
            {
                // The virtualization status comes back as a CheckVirtualizationResult read from
                // JSON.
                return await client.GetJsonAsync<CheckVirtualizationResult>("hyperv/check-virtualization", cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task DestroyHyperVVMAsync(Settings settings, bool keepDisk, CancellationToken cancellationToken)
        {
            using (var client = await CreateSystemHttpClientAsync().ConfigureAwait(false))
            {
                // KeepDisk is passed through unchanged in the DestroyVMRequest body.
                var response = await client.PostAsJsonAsync("hyperv/destroy", new DestroyVMRequest { Settings = settings, KeepDisk = keepDisk }, cancellationToken).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
            }
        }

        public async Task MoveHyperVDataFolderAsync(string fromDir, string toDir)
        {
            using (var client = await CreateSystemHttpClientAsync().ConfigureAwait(false))
            {
                // No cancellation token is passed, so the caller cannot cancel this request.
                var response = await client.PostAsJsonAsync("hyperv/move-data-folder", new MoveDataFolderRequest {OldDir = fromDir, NewDir = toDir}).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
            }
        }
    }
}
