/*
 * Installs or updates Docker Desktop for the current user. It picks the install directory, checks
 * the data root against it and notes whether Docker Desktop is running. It then runs an
 * InstallWorkflow against the current user's registry hive through the wizard UI. On success it
 * asks DockerDesktopLauncher to start the app from that directory.
 */
using Docker.Core;
using Docker.Core.Logging;
using Docker.Installer.Analytics;
using Microsoft.Win32;

namespace Docker.Installer.Cmd
{
    internal class PerUserInstallHandler : ICommandHandler
    {
        private readonly IAnalytics _analytics;
        private readonly ExistingInstallation? _existingInstallation;
        private readonly IVersion _version;
        private readonly IWizardVisualStateCallback _wizardUi;
        private readonly IWindowsOsInfo _windowsOsInfo;
        private readonly IManifestBuilder _manifestBuilder;
        private readonly ILogger _logger = new Logger(typeof(PerUserInstallHandler));

        public PerUserInstallHandler(
            IWizardVisualStateCallback wizardUi,
            IAnalytics analytics,
            ExistingInstallation? existingInstallation,
            IVersion version,
            IWindowsOsInfo windowsOsInfo,
            IManifestBuilder manifestBuilder)
        {
            _wizardUi = wizardUi;
            _analytics = analytics;
            _existingInstallation = existingInstallation;
            _version = version;
            _windowsOsInfo = windowsOsInfo;
            _manifestBuilder = manifestBuilder;
        }

        public int Run(InstallerSettings settings)
        {
            _logger.Info("Running per user installation");

            // Precedence: the existing installation's BasePath, then a non-empty InstallationDir
            // override, then the default per-user path; the override is ignored when an
            // installation already exists.
            string? basePath;
            if (_existingInstallation != null)
            {
                basePath = _existingInstallation.BasePath;
            }
            else if (!string.IsNullOrEmpty(settings.GlobalOverrides.InstallationDir))
            {
                basePath = settings.GlobalOverrides.InstallationDir;
            }
            else
            {
                basePath = Paths.DefaultPerUserInstallationPath;
            }

            // Runs before the workflow is created, so a rejected data-root location is caught
            // before any install step.
            DataRootCheck.ThrowIfUnderInstallDir(basePath, DataRootCheck.FromFlags(settings.UISettings), _logger);

            // If Docker Desktop is running right now (e.g. updating over the top of it), the
            // installer's own backend/tray quit steps will terminate it during the run. Detect that
            // up front and relaunch it afterwards so the user is left with the app running again.
            var wasRunning = DockerDesktopLauncher.IsRunning();

            var workflow = new InstallWorkflow(settings.InstallSettings.Package, _analytics, basePath, Registry.CurrentUser, _existingInstallation, settings, _manifestBuilder, _version, _windowsOsInfo);

            _wizardUi.SetStateMachine(workflow);
            var result = _wizardUi.Start();

            // The launcher is called only after a successful run, and it receives wasRunning and
            // the same basePath the workflow installed into.
            if (result == ExitCodes.Success)
            {
                DockerDesktopLauncher.TryStart(basePath, settings.UISettings, _logger, wasRunning);
            }

            return result;
        }
    }
}
