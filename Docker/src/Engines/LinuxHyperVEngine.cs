/*
 * Runs the Linux engine inside a Hyper-V VM through backend API calls plus local helper services.
 * Start first refreshes hosts and stops everything, then starts the vpnkit bridge, writes the CA
 * bundle, creates the VM, starts VPNKit and the CLI API server, boots the VM, attaches the proxy,
 * waits for the lifecycle server and starts the daemon. A host power handler is subscribed at the
 * end of start and removed at the beginning of stop, so resume notices reach the VM only between
 * the two. Preconditions check Hyper-V features and the hypervisor, and destroy removes the VM
 * through the backend.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Docker.ApiServices;
using Docker.ApiServices.Notifications;
using Docker.ApiServices.StateMachines;
using Docker.Core;
using Docker.Core.Backend;
using Docker.Core.BackendAPI;
using Docker.Core.Features;
using Docker.ManagedProcesses;
using Microsoft.Win32;

namespace Docker.Engines
{
    public class LinuxHyperVEngine : ILinuxHyperVEngine
    {
        private readonly IBackendAPIClient _backendAPI;
        private readonly IVpnKitBridge _vpnkitBridge;
        private readonly ICABundleProvider _caBundleProvider;
        private readonly ISettingsLoader _settingsLoader;
        private readonly IVpnKit _vpnKit;
        private readonly IProxyProcess _proxy;
        private readonly IDockerCliAPIServer _dockerCliApiServer;
        private readonly ILifecycleClient _lifecycleClient;
        private readonly ILinuxkitDaemonStartup _linuxkitDaemonStartup;
        private readonly IWindowsOsInfo _windowsOsInfo;
        readonly ILogger _logger = new Logger(typeof(LinuxHyperVEngine));

        public LinuxHyperVEngine(
            IBackendAPIClient backendAPI,
            IVpnKitBridge vpnkitBridge,
            ICABundleProvider caBundleProvider,
            ISettingsLoader settingsLoader,
            IVpnKit vpnKit,
            IProxyProcess proxy,
            IDockerCliAPIServer dockerCliApiServer,
            ILifecycleClient lifecycleClient,
            ILinuxkitDaemonStartup linuxkitDaemonStartup,
            IWindowsOsInfo windowsOsInfo)
        {
            _backendAPI = backendAPI;
            _vpnkitBridge = vpnkitBridge;
            _caBundleProvider = caBundleProvider;
            _settingsLoader = settingsLoader;
            _vpnKit = vpnKit;
            _proxy = proxy;
            _dockerCliApiServer = dockerCliApiServer;
            _lifecycleClient = lifecycleClient;
            _linuxkitDaemonStartup = linuxkitDaemonStartup;
            _windowsOsInfo = windowsOsInfo;
        }

        public EngineType Type => EngineType.Hyperv;

        public async Task DoStartAsync(CancellationToken cancellationToken)
        {
            var settings = _settingsLoader.Get();

            await _backendAPI.UpdateHostsAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // Stopping first clears any VM, proxy, helper services and power subscription left
            // from an earlier run, so start can be repeated. Cancellation is checked after each
            // backend step before the next begins.
            await DoStopAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();

            _vpnkitBridge.Start();

            _caBundleProvider.Write(settings);
            await _backendAPI.CreateHyperVVMAsync(settings, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();

            _vpnKit.WriteHttpConfig(settings);
            _vpnKit.Start(settings);

            _dockerCliApiServer.Start();

            await _backendAPI.StartHyperVVMAsync(settings, cancellationToken).ConfigureAwait(false);
            await StartProxyAsync().ConfigureAwait(false);
            // The lifecycle wait and the daemon startup each get the full LifecycleTimeoutSeconds;
            // for example, 120 gives each of them two minutes.
            await _lifecycleClient.WaitForServerUpAsync(TimeSpan.FromSeconds(settings.LifecycleTimeoutSeconds), cancellationToken).ConfigureAwait(false);

            cancellationToken.ThrowIfCancellationRequested();

            _logger.Info("Starting Docker service...");
            await _linuxkitDaemonStartup.StartAsync(TimeSpan.FromSeconds(settings.LifecycleTimeoutSeconds), cancellationToken, null);

            _logger.Info("Watching for host power events");
            // DoStopAsync at the top of start has already removed any earlier subscription, so
            // repeated starts do not stack handlers.
            SystemEvents.PowerModeChanged += PowerModeChanged;
        }

        /// <summary>
        /// Only Resume events act. Being async void, the handler catches its own exceptions: an
        /// IOException is logged at info level as a likely timeout, and anything else is logged as
        /// an error.
        /// </summary>
        private async void PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode != PowerModes.Resume)
                return;

            _logger.Info("Host has resumed. In most cases the VM clock will successfully track the host clock.");
            try
            {
                // We don't supply a cancellation token here because the SystemEvent_PowerModeChanged takes care of
                // registering/deregistering this handler around the VM stop/start
                await _lifecycleClient.VMResumeAsync(new CancellationTokenSource().Token);
            }
            catch (IOException ex)
            {
                _logger.Info($"Linux VM did not respond (perhaps the clock resync triggered a timeout): {ex}");
            }
            catch (Exception ex)
            {
                _logger.Error($"Unable to tell Linux VM the host has resumed: {ex}");
            }
        }

        public ValueTask StartProxyAsync()
        {
            // Settings are read at call time. Engines also calls this directly to reattach the
            // proxy to a VM that is already running.
            return _proxy.StartWithVmAsync(_settingsLoader.Get());
        }

        /// <summary>
        /// Removes the power subscription first, then stops the VM, proxy, CLI API server, VPNKit
        /// and bridge, roughly the reverse of the start order.
        /// </summary>
        public async Task DoStopAsync(CancellationToken cancellationToken)
        {
            _logger.Info("Stopping watching for host power events");
            SystemEvents.PowerModeChanged -= PowerModeChanged;

            await _backendAPI.StopHyperVVMAsync(cancellationToken).ConfigureAwait(false);
            await _proxy.StopAsync().ConfigureAwait(false);
            _dockerCliApiServer.Stop();
            _vpnKit.Stop();
            _vpnkitBridge.Stop();
        }

        public async Task DoCheckPreconditionsAsync(CancellationToken cancellationToken)
        {
            // Feature availability is checked before enablement. Unavailable features end with
            // BackendQuitException, while features that are present but not enabled raise
            // BackendInstallFeatureException carrying that list and whether WSL 2 can run.
            Core.BackendAPI.FeatureCheckResult checks = await _backendAPI.CheckFeaturesAsync(cancellationToken, Feature.HyperV).ConfigureAwait(false);

            if (checks.NotAvailable.Any())
            {
                _logger.Error("Feature(s) not available: " + string.Join(", ", checks.NotAvailable.Select(f => f.Name)));
                throw new BackendQuitException("Windows containers are not supported by your Windows version. Check documentation for minimum requirements");
            }

            if (checks.NotEnabled.Any())
            {
                _logger.Warning("Need to install feature(s): " + string.Join(", ", checks.NotEnabled.Select(f => f.Name)));
                throw new BackendInstallFeatureException(checks.NotEnabled, _windowsOsInfo.CanRunWSL2);
            }

            try
            {
                await _backendAPI.CheckHypervisorEnabled(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // Any failure of the hypervisor check, whatever its type, is replaced by this
                // single BackendQuitException.
                throw new BackendQuitException("Cannot enable Hyper-V service");
            }
        }

        public async Task DoDestroyAsync(bool keepData)
        {
            // Destroy uses current settings and CancellationToken.None, so it cannot be cancelled;
            // keepData is passed through unchanged.
            await _backendAPI.DestroyHyperVVMAsync(_settingsLoader.Get(), keepData, CancellationToken.None).ConfigureAwait(false);
        }
    }
}
