using System;
using System.Threading;
using System.Threading.Tasks;
using Docker.ApiServices;
using Docker.ApiServices.StateMachines;
using Docker.Core;
using Docker.Core.Backend;
using Docker.Engines.WSL2;
using Docker.ManagedProcesses;

namespace Docker.Engines
{
    /// <summary>
    /// The Linux containers engine in WSL 2: the main distro boots the engine (wsl-bootstrap run,
    /// which lasts as long as the engine), the data distro holds the data and is kept running,
    /// and the host side is the vpnkit bridge, the API proxy and the integration with the user's
    /// distros.
    /// </summary>
    public class LinuxWSL2Engine : ILinuxWSL2Engine
    {
        private readonly IWSL2Provisioning _provisioning;
        private readonly IWSL2Configurator _configurator;
        private readonly IWslCommand _wslCommand;
        private readonly IWslKeepAlive _keepAlive;
        private readonly IVpnKitBridge _vpnkitBridge;
        private readonly IProxyProcess _proxy;
        private readonly IDockerCliAPIServer _dockerCliApiServer;
        private readonly ILifecycleClient _lifecycleClient;
        private readonly ILinuxkitDaemonStartup _linuxkitDaemonStartup;
        private readonly IWslIntegrationService _wslIntegrationService;
        private readonly ISettingsLoader _settingsLoader;
        private readonly IWindowsOsInfo _windowsOsInfo;
        private readonly ILogger _logger = new Logger(typeof(LinuxWSL2Engine));
        private CancellationTokenSource _keepAliveCts = new CancellationTokenSource();

        public LinuxWSL2Engine(
            IWSL2Provisioning provisioning,
            IWSL2Configurator configurator,
            IWslCommand wslCommand,
            IWslKeepAlive keepAlive,
            IVpnKitBridge vpnkitBridge,
            IProxyProcess proxy,
            IDockerCliAPIServer dockerCliApiServer,
            ILifecycleClient lifecycleClient,
            ILinuxkitDaemonStartup linuxkitDaemonStartup,
            IWslIntegrationService wslIntegrationService,
            ISettingsLoader settingsLoader,
            IWindowsOsInfo windowsOsInfo)
        {
            _provisioning = provisioning;
            _configurator = configurator;
            _wslCommand = wslCommand;
            _keepAlive = keepAlive;
            _vpnkitBridge = vpnkitBridge;
            _proxy = proxy;
            _dockerCliApiServer = dockerCliApiServer;
            _lifecycleClient = lifecycleClient;
            _linuxkitDaemonStartup = linuxkitDaemonStartup;
            _wslIntegrationService = wslIntegrationService;
            _settingsLoader = settingsLoader;
            _windowsOsInfo = windowsOsInfo;
        }

        /// <summary>
        /// The data distro's folder, beside the main distro's (whose folder provisioning empties).
        /// </summary>
        public static string DataDistroDir => Paths.FullPath(Paths.LocalApplicationData, "wsl-data");

        public EngineType Type => EngineType.WSL2;

        public async Task DoStartAsync(CancellationToken cancellationToken)
        {
            // The WSL checks come first, so their exceptions reach the state listener's prompts.
            CheckWsl();
            var settings = _settingsLoader.Get();
            await DoStopAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();

            await _provisioning.ProvisionAsync(DataDistroDir, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();

            var configuration = _configurator.PrepareConfiguration(settings);
            var keepAliveToken = _keepAliveCts.Token;
            Task.Run(() => _keepAlive.StartAndWaitForExit(DistroNames.Data, keepAliveToken)).Forget();

            // The engine's log is read for errors that doom the start, so a failure ends the wait
            // at once instead of at the timeout.
            var (fastFail, failFastTask) = WSL2FailFastLogFilter.CreateFilterAndTask();
            Action<string> onLine = line =>
            {
                _logger.Info(line);
                fastFail(line);
            };
            var bootstrapTask = _wslCommand.RunLongLivedAsync(configuration.ToWSLArgs(), new LineStream(onLine), new LineStream(onLine));
            var distroTask = Task.WhenAny(bootstrapTask, failFastTask).Unwrap();

            _vpnkitBridge.StartWsl(DistroNames.Main);
            _dockerCliApiServer.Start();
            await StartProxyAsync().ConfigureAwait(false);

            var timeout = TimeSpan.FromSeconds(settings.LifecycleTimeoutSeconds);
            try
            {
                await _lifecycleClient.WaitForServerUpAsync(timeout, cancellationToken, distroTask).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();

                _logger.Info("Starting Docker service...");
                await _linuxkitDaemonStartup.StartAsync(timeout, cancellationToken, distroTask).ConfigureAwait(false);
            }
            catch (Exception) when (failFastTask.IsFaulted)
            {
                throw failFastTask.Exception.InnerException;
            }

            await _wslIntegrationService.RestoreMountsAsync().ConfigureAwait(false);
            _wslIntegrationService.StartWithoutResync();
        }

        public ValueTask StartProxyAsync()
        {
            return _proxy.StartWithWslAsync(_settingsLoader.Get(), DistroNames.Main);
        }

        /// <summary>
        /// Terminating the distros also ends the engine's bootstrap run. Without WSL there is
        /// nothing to terminate, and the stop that follows a failed start succeeds.
        /// </summary>
        public async Task DoStopAsync(CancellationToken cancellationToken)
        {
            _wslIntegrationService.Stop();
            await _proxy.StopAsync().ConfigureAwait(false);
            _dockerCliApiServer.Stop();
            _vpnkitBridge.Stop();
            _keepAliveCts.Cancel();
            _keepAliveCts = new CancellationTokenSource();
            if (_wslCommand.WslExeAvailable)
            {
                await _provisioning.TerminateDistrosAsync().ConfigureAwait(false);
            }
        }

        public Task DoCheckPreconditionsAsync(CancellationToken cancellationToken)
        {
            CheckWsl();
            return Task.CompletedTask;
        }

        public Task DoDestroyAsync(bool keepData)
        {
            return _provisioning.UnprovisionAsync(keepData);
        }

        private void CheckWsl()
        {
            if (!_windowsOsInfo.CanRunWSL2)
            {
                throw new WslWindowsVersionTooLowException();
            }

            if (!_wslCommand.WslExeAvailable)
            {
                throw new WslNotInstalledException();
            }
        }
    }
}
