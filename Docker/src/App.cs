using System;
using System.Threading.Tasks;
using Docker.ApiServices.ClientConfig;
using Docker.ApiServices.Notifications;
using Docker.ApiServices.Registries;
using Docker.ApiServices.StateMachines;
using Docker.ApiServices.Update;
using Docker.Core;
using Docker.Core.Di;
using Docker.HttpApi.Startup;
using Docker.ManagedProcesses;
using Docker.Systray;
using Docker.WPF;

namespace Docker
{
    /// <summary>
    /// Sets going what runs beside the tray once the startup checks have passed (the HTTP API of
    /// the front end, the watchers, the update checks and the engines), and ends the program.
    /// </summary>
    public class App
    {
        private readonly ILogger _logger = new Logger(typeof(App));
        private Singletons _di;
        private IDisposable _webApiServer;

        public void Initialize(Singletons di)
        {
            _di = di;

            // The prompts that let the user quit, or start again on another engine, end here.
            di.Get<IBackendExceptionReplier>().SetQuitAction(ShutdownAndExit);
            di.Get<IBackendInstallFeatureExceptionReplier>().SetQuitAction(ShutdownAndExit);
            var wslChecksReplier = di.Get<IWslChecksExceptionReplier>();
            wslChecksReplier.SetQuitAction(ShutdownAndExit);
            wslChecksReplier.SetStartAction(() => di.Get<IEngines>().StartAsync());

            _webApiServer = Server.Start("dockerWebApiServer", new ServiceActivator(di));

            di.Get<ThemeWatcher>().Start();
            di.Get<DefaultWSLDistroWatcher>().Start();

            // Registry logins made with the CLI (the credential store) reach the signed-in state.
            var registry = di.Get<IRegistry>();
            var loginSync = di.Get<DockerLoginSync>();
            loginSync.Sync(DockerHub.RegistryUrl, _ => registry.NotifyCredstoreChangedAsync());
            loginSync.Start();
            registry.AutoLogIn();

            di.Get<IUpdateCheckTimer>().Start(ShutdownOnUiThreadAsync);

            // The engines start in the mode the settings hold.
            var settings = di.Get<ISettingsLoader>().Get();
            di.Get<Mediator<ContainerEngineMode>>().Raise(settings.UseWindowsContainers ? ContainerEngineMode.Windows : ContainerEngineMode.Linux);
            di.Get<IEngines>().StartAsync();
        }

        /// <summary>
        /// Returns at once; the shutdown runs on the UI thread, as it closes the windows.
        /// </summary>
        public void ShutdownAndExit()
        {
            ShutdownOnUiThreadAsync().Forget();
        }

        private Task ShutdownOnUiThreadAsync()
        {
            return System.Windows.Application.Current.Dispatcher.InvokeAsync(ShutdownAndExitAsync).Task.Unwrap();
        }

        /// <summary>
        /// A failed stop does not keep the program running.
        /// </summary>
        private async Task ShutdownAndExitAsync()
        {
            try
            {
                await _di.Get<IAppShutdown>().ShutdownAsync();
            }
            catch (Exception e)
            {
                _logger.Error("Shutdown failed: " + e.Message);
            }

            _di.Get<IGoBackendProcess>().Stop();
            _webApiServer?.Dispose();
            _di.Get<Systray.Systray>().Exit();
        }
    }
}
