/*
 * Uninstalls a per-user installation through the wizard UI. Unlike the admin handler, it never
 * checks for administrator rights. After a possible relaunch from a temporary location, it records
 * the start event, builds the installed manifest when an installation exists and runs an
 * UninstallWorkflow that honours KeepDataOnUninstall. Cancellation and other exceptions are
 * tracked and then rethrown unchanged.
 */
using System;
using Docker.Core;
using Docker.Installer.Analytics;

namespace Docker.Installer.Cmd
{
    internal class PerUserUninstallHandler : ICommandHandler
    {
        private readonly IAnalytics _analytics;
        private readonly ExistingInstallation? _existingInstallation;
        private readonly IManifestBuilder _manifestBuilder;
        private readonly IProcessEnvironmentDetector _uacModeDetector;
        private readonly IWizardVisualStateCallback _wizardUi;

        public PerUserUninstallHandler(IProcessEnvironmentDetector uacModeDetector,
            IWizardVisualStateCallback wizardUi, IAnalytics analytics, ExistingInstallation? existingInstallation,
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
            // True means a relaunched copy performs the uninstall, so this process reports
            // Success.
            if (_uacModeDetector.RelaunchFromTemp(installerSettings, _existingInstallation))
            {
                return ExitCodes.Success;
            }

            _analytics.TrackEventUninstallStarted();

            try
            {
                // Null when nothing is installed; the workflow still runs, with no manifest.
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
                // OperationCanceledException is caught before the general handler, so cancellation
                // is tracked as a cancel rather than a failure; throw keeps the original stack.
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
