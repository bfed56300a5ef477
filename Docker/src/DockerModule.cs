/*
 * Configures dependency injection for the desktop app by registering the parsed command line, the
 * logger and an implementation for each service interface. Several choices depend on run-time
 * checks. The unattended flag and the enterprise edition swap update checking and NPS for
 * do-nothing versions, unattended mode swaps every user prompt for a non-interactive one, and
 * Windows OS info picks real or no-op engines. The logger and arguments come in through the
 * constructor and are only read when Configure runs.
 */
using System.Collections.Generic;
using Docker.ApiServices.Analytics;
using Docker.ApiServices.DaemonOpts;
using Docker.ApiServices.Kubernetes;
using Docker.ApiServices.Licensing;
using Docker.ApiServices.Notifications;
using Docker.ApiServices.Services;
using Docker.ApiServices.StateMachines;
using Docker.ApiServices.Update;
using Docker.ApiServices.UserPrompts;
using Docker.Core;
using Docker.Core.BackendAPI;
using Docker.Core.Di;
using Docker.Core.Features;
using Docker.Engines;
using Docker.Engines.WSL2;
using Docker.Notifications;
using Docker.WPF;
using Docker.WPF.Kubernetes;
using Docker.WPF.Nps;
using Docker.WPF.Registries;

namespace Docker
{
    internal class DockerModule : Module
    {
        private readonly Logger _logger;
        private readonly IReadOnlyCollection<string> _args;

        internal DockerModule(Logger logger, IReadOnlyCollection<string> args)
        {
            _logger = logger;
            _args = args;
        }

        protected override void Configure()
        {
            // Parsed once here and shared: the same instance is assigned to DialogBox statically
            // and registered for injection, so both see the same options.
            var commandLineOptions = new CommandLineOptions(_args);
            DialogBox.CommandLineOptions = commandLineOptions;

            Bind(commandLineOptions);
            Bind(_logger);

            // Enterprise edition, like unattended mode, gets NopUpdateChecker and NopNPS; only an
            // interactive non-enterprise run gets the real Updater.
            var isEnterprise = new Edition(new ComponentVersions()).IsEnterprise();
            if (commandLineOptions.Unattended || isEnterprise)
            {
                Bind<IUpdateChecker, NopUpdateChecker>();
                Bind<INPS, NopNPS>();
            }
            else
            {
                Bind<IUpdateChecker, Updater>();
            }

            // InteractiveBackendAPIActions is registered only for interactive runs; unattended
            // runs get no binding for IBackendAPIActions in this method.
            if (!commandLineOptions.Unattended)
            {
                Bind<IBackendAPIActions, InteractiveBackendAPIActions>();
            }

            Bind<IExperimentalFeatures, ExperimentalFeatures>();
            Bind<ILicenseErrorHandler, LicenseErrorUIHandler>();
            Bind<IEngines, Engines.Engines>();

            // WSL 2 support and the Home edition are checked independently; for example, a Home
            // machine that can run WSL 2 gets the real WSL 2 engine but no-op Hyper-V and Windows
            // containers engines.
            var windowsOsInfo = new WindowsOsInfo();
            if (windowsOsInfo.CanRunWSL2)
            {
                Bind<ILinuxWSL2Engine, LinuxWSL2Engine>();
            }
            else
            {
                Bind<ILinuxWSL2Engine, NoopLinuxWSL2Engine>();
            }

            if (windowsOsInfo.IsHome)
            {
                Bind<ILinuxHyperVEngine, NoopLinuxHyperVEngine>();
                Bind<IWindowsContainersEngine, NoopWindowsContainersEngine>();
            }
            else
            {
                Bind<ILinuxHyperVEngine, LinuxHyperVEngine>();
                Bind<IWindowsContainersEngine, WindowsContainersEngine>();
            }

            Bind<ITrackingIdProvider, TrackingSettings>();
            Bind<IBackendInstallFeatureExceptionReplier, BackendInstallFeatureExceptionReplier>();
            Bind<IWslChecksExceptionReplier, WslChecksExceptionReplier>();
            Bind<IAppShutdown, AppShutdown>();
            Bind<ISystrayNotifications, SystrayNotifications>();
            Bind<IFeedbackWindowOpener, FeedbackWindowOpener>();
            Bind<IKubectlLockedNotifier, WpfKubectlLockedNotifier>();

            // Unattended runs get no-op or unattended versions of every prompt, the tutorial and
            // the backend exception replier, so none of these show a dialog.
            if (commandLineOptions.Unattended)
            {
                Bind<IPromptLogin, NoOpPromptLogin>();
                Bind<IPromptShareDirectory, NoOpPromptShareDirectory>();
                Bind<ITutorialShower, NopTutorialShower>();
                Bind<IBackendExceptionReplier, UnattendedBackendExceptionReplier>();
                Bind<IWSLIntegrationPrompt, NoOpWSLIntegrationPrompt>();
            }
            else
            {
                Bind<IPromptLogin, PromptLogin>();
                Bind<IPromptShareDirectory, PromptShareDirectory>();
                Bind<ITutorialShower, Tutorial>();
                Bind<IBackendExceptionReplier, WpfBackendExceptionReplier>();
                Bind<IWSLIntegrationPrompt, WSLIntegrationPrompt>();
            }

            Bind<IEngineStateChangeSink, EngineStateListener>();
        }
    }
}
