/*
 * Runs an uninstall that needs administrator rights. It first lets the environment detector
 * relaunch from a temporary location or request elevation. Only in the elevated process does it
 * record the start event, build the manifest of the existing installation and hand an
 * UninstallWorkflow to the wizard UI, whose Start result becomes the exit code. Cancellation and
 * other failures are reported to analytics and then rethrown.
 */
using System;
using Docker.Core;
using Docker.Installer.Analytics;

namespace Docker.Installer.Cmd
{
    internal class AdminUninstallHandler : ICommandHandler
    {
        private readonly IAnalytics _analytics;
        private readonly ExistingInstallation? _existingInstallation;
        private readonly IManifestBuilder _manifestBuilder;
        private readonly IProcessEnvironmentDetector _uacModeDetector;
        private readonly IWizardVisualStateCallback _wizardUi;

        public AdminUninstallHandler(IProcessEnvironmentDetector uacModeDetector,
            IWizardVisualStateCallback wizardUi,
            IAnalytics analytics,
            ExistingInstallation? existingInstallation,
            IManifestBuilder manifestBuilder)
        {
            _uacModeDetector = uacModeDetector;
            _wizardUi = wizardUi;
            _analytics = analytics;
            _existingInstallation = existingInstallation;
            _manifestBuilder = manifestBuilder;
        }

        public int Run(InstallerSettings installerSettings)
        {
            // A true result means a relaunched copy takes over, so this process exits with
            // Success.
            if (_uacModeDetector.RelaunchFromTemp(installerSettings, _existingInstallation))
            {
                return ExitCodes.Success;
            }

            // Without admin rights, the exit code of the elevated relaunch is returned.
            if (!Core.Identity.IsAdministrator)
            {
                return _uacModeDetector.RelaunchAsAdmin(installerSettings);
            }

            _analytics.TrackEventUninstallStarted();
            try
            {
                // With no existing installation, the workflow gets a null manifest.
                var manifest = _existingInstallation == null ? null : _manifestBuilder.BuildForInstalled(installerSettings, _existingInstallation);
                var uninstallWorkflow = new UninstallWorkflow(
                    _analytics,
                    _existingInstallation,
                    manifest,
                    null,
                    installerSettings.GlobalOverrides.KeepDataOnUninstall,
                    null, null);

                _wizardUi.SetStateMachine(uninstallWorkflow);
                return _wizardUi.Start();
            }
            catch (OperationCanceledException)
            {
                _analytics.TrackEventCancelUninstall();
                throw;
            }
            catch (Exception e)
            {
                _analytics.TrackEventFailToUninstall(e);
                throw;
            }
        }
    }
}
