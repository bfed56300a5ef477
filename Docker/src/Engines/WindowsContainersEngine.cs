using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Docker.ApiServices.DaemonOpts;
using Docker.ApiServices.StateMachines;
using Docker.Core;
using Docker.Core.Backend;
using Docker.Core.BackendAPI;
using Docker.Core.Features;
using Docker.Core.WindowsDaemon;
using Docker.ManagedProcesses;

namespace Docker.Engines
{
    /// <summary>
    /// The Windows containers engine: the backend service runs the Windows daemon, and the API
    /// proxy serves it on the docker_engine pipe.
    /// </summary>
    public class WindowsContainersEngine : IWindowsContainersEngine
    {
        /// <summary>
        /// Application Guard runs in Hyper-V containers of its own, which the Windows containers
        /// engine cannot share the host with.
        /// </summary>
        private const string ConflictingPolicy = "Turn on Microsoft Defender Application Guard in Managed Mode";
        /// <summary>
        /// The policy group and value are what the policy helper reads to decide whether the policy
        /// is on.
        /// </summary>
        private const string ConflictingPolicyGroup = @"Microsoft\AppHVSI";
        private const string ConflictingPolicyValue = "AllowAppHVSI_ProviderSet";

        private readonly IBackendAPIClient _backendAPI;
        private readonly ISettingsLoader _settingsLoader;
        private readonly IDaemonOptionsLoader _daemonOptionsLoader;
        private readonly IProxyProcess _proxy;
        private readonly IWindowsPolicyHelper _policyHelper;
        private readonly IEdition _edition;
        private readonly ILogger _logger = new Logger(typeof(WindowsContainersEngine));

        public WindowsContainersEngine(
            IBackendAPIClient backendAPI,
            ISettingsLoader settingsLoader,
            IDaemonOptionsLoader daemonOptionsLoader,
            IProxyProcess proxy,
            IWindowsPolicyHelper policyHelper,
            IEdition edition)
        {
            _backendAPI = backendAPI;
            _settingsLoader = settingsLoader;
            _daemonOptionsLoader = daemonOptionsLoader;
            _proxy = proxy;
            _policyHelper = policyHelper;
            _edition = edition;
        }

        public EngineType Type => EngineType.WindowsContainers;

        /// <summary>
        /// The daemon gets the user's daemon.json and the certificates of the CLI's certs.d folder.
        /// </summary>
        public async Task DoStartAsync(CancellationToken cancellationToken)
        {
            var settings = _settingsLoader.Get();
            // Stops any running daemon and proxy first, so every start begins from a stopped
            // service.
            await DoStopAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();

            var daemonJson = _daemonOptionsLoader.Get(ContainerEngineMode.Windows).Json;
            var userCertsDir = Paths.FullPath(Paths.UserProfile, ".docker", "certs.d");
            await _backendAPI.StartWindowsContainersAsync(settings, daemonJson, userCertsDir, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();

            await StartProxyAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Enterprise editions have the backend service run the proxy as the system account.
        /// </summary>
        public ValueTask StartProxyAsync()
        {
            return _proxy.StartWinNamedPipeAsync(_settingsLoader.Get(), WindowsDaemonJsonRewriter.WindowsDaemonPipeName, _edition.IsEnterprise());
        }

        public async Task DoStopAsync(CancellationToken cancellationToken)
        {
            // The proxy is stopped before the service, so the pipe is not served while the daemon
            // goes down.
            await _proxy.StopAsync().ConfigureAwait(false);
            // The service is stopped only when it reports running, because every start runs this
            // first.
            if (await _backendAPI.IsWindowsContainersServiceRunningAsync(cancellationToken).ConfigureAwait(false))
            {
                await _backendAPI.StopWindowsContainersAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task DoCheckPreconditionsAsync(CancellationToken cancellationToken)
        {
            // Both Hyper-V and Containers must be present and enabled.
            var checks = await _backendAPI.CheckFeaturesAsync(cancellationToken, Feature.HyperV, Feature.Containers).ConfigureAwait(false);
            if (checks.NotAvailable.Any())
            {
                _logger.Error("Feature(s) not available: " + string.Join(", ", checks.NotAvailable.Select(f => f.Name)));
                throw new BackendQuitException("Windows containers are not supported by your Windows version. Check documentation for minimum requirements");
            }

            if (checks.NotEnabled.Any())
            {
                _logger.Warning("Need to install feature(s): " + string.Join(", ", checks.NotEnabled.Select(f => f.Name)));
                // False: unlike the Hyper-V engine, no WSL 2 alternative is offered here.
                throw new BackendInstallFeatureException(checks.NotEnabled, false);
            }

            // Checked last, so the policy conflict is raised only once the features are in place.
            if (_policyHelper.IsPolicyEnabled(ConflictingPolicyGroup, ConflictingPolicyValue))
            {
                throw new BackendConflictingPolicyException(ConflictingPolicy);
            }
        }

        /// <summary>
        /// Keeping the data leaves the daemon's data root as it is.
        /// </summary>
        public async Task DoDestroyAsync(bool keepData)
        {
            // With keepData nothing is done at all; the backend is not called.
            if (!keepData)
            {
                await _backendAPI.DestroyWindowsContainersAsync(_settingsLoader.Get(), CancellationToken.None).ConfigureAwait(false);
            }
        }
    }
}
