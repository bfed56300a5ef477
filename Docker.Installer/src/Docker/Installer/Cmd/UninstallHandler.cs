/*
 * Uninstalls the existing installation through the wizard UI. It uses the same RelaunchFromTemp
 * hand-off as the installer, and a non-administrator run relaunches elevated and returns that
 * run's exit code. The elevated run records the start in analytics, then records a cancellation or
 * failure before rethrowing, so callers still see the exception.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Docker.Core;
using Docker.Installer.Analytics;

namespace Docker.Installer.Cmd
{
    [SuppressMessage("Microsoft.Maintainability", "CA1031:DoNotCatchGeneralExceptionTypes")]
    internal class UninstallHandler : ICommandHandler
    {
        private readonly IProcessEnvironmentDetector _uacModeDetector;
        private readonly IWizardVisualStateCallback _wizardUi;
        private readonly IAnalytics _analytics;
        private readonly ExistingInstallation _existingInstallation;
        private readonly Manifest _existingManifest;

        public UninstallHandler(IProcessEnvironmentDetector uacModeDetector, IWizardVisualStateCallback wizardUi, IAnalytics analytics, ExistingInstallation existingInstallation, Manifest existingManifest)
        {
            _uacModeDetector = uacModeDetector;
            _wizardUi = wizardUi;
            _analytics = analytics;
            _existingInstallation = existingInstallation;
            _existingManifest = existingManifest;
        }

        public int Run(InstallerSettings installerSettings)
        {
            if (_uacModeDetector.RelaunchFromTemp(installerSettings, _existingInstallation))
            {
                return ExitCodes.Success;
            }

            if (!Identity.IsAdministrator)
            {
                return _uacModeDetector.RelaunchAsAdmin(installerSettings);
            }

            _analytics.TrackEventUninstallStarted();
            try
            {
                // The keep-data override from the global settings decides whether user data
                // survives the uninstall.
                _wizardUi.SetStateMachine(new UninstallWorkflow(_analytics, _existingInstallation, _existingManifest, null, installerSettings.GlobalOverrides.KeepDataOnUninstall));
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
