using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Principal;
using Docker.Core;
using Docker.Core.Logging;
using Docker.Installer.Analytics;

namespace Docker.Installer.Cmd
{
    [SuppressMessage("Microsoft.Maintainability", "CA1031:DoNotCatchGeneralExceptionTypes")]
    internal class InstallHandler : ICommandHandler
    {
        private readonly ILogger _logger = new Logger(typeof(InstallHandler));
        private readonly IProcessEnvironmentDetector _uacModeDetector;
        private readonly IWizardVisualStateCallback _wizardUi;
        private readonly IAnalytics _analytics;
        private readonly ExistingInstallation _existingInstallation;
        private readonly Manifest _existingManifest;
        private readonly IVersion _version;

        public InstallHandler(IProcessEnvironmentDetector uacModeDetector, IWizardVisualStateCallback wizardUi, IAnalytics analytics,
                              ExistingInstallation existingInstallation, Manifest existingManifest, IVersion version)
        {
            _uacModeDetector = uacModeDetector;
            _wizardUi = wizardUi;
            _analytics = analytics;
            _existingInstallation = existingInstallation;
            _existingManifest = existingManifest;
            _version = version;
        }

        public int Run(InstallerSettings settings)
        {
            // When the installer has been relaunched from a temporary copy, this instance exits
            // and leaves the work to the copy.
            if (_uacModeDetector.RelaunchFromTemp(settings, _existingInstallation))
            {
                return 0;
            }

            // Auto-update, a non-admin token or an unsafe launch location all hand off to an
            // elevated process instead of running the wizard here.
            if (settings.UISettings.AutoUpdate || !Identity.IsAdministrator || _uacModeDetector.IsUnsafeLocation())
            {
                return RelaunchAsAdmin(settings, null);
            }

            var workflow = new InstallWorkflow(settings.InstallSettings.Package, _analytics, _existingInstallation, settings, _existingManifest, _version);
            _wizardUi.SetStateMachine(workflow);
            return _wizardUi.Start();
        }

        private int RelaunchAsAdmin(InstallerSettings settings, string installerPathOverride)
        {
            // Captured before elevating, since a running app may be closed during install. Either
            // condition means Docker Desktop should be started again afterwards.
            var choiceTaken = settings.UISettings.AutoCloseAndStartDocker ||
                              Process.GetProcessesByName("Docker Desktop").Length != 0;
            var exitCode = _uacModeDetector.RelaunchAsAdmin(settings, installerPathOverride);
            // The app is restarted only after a successful elevated run (exit code 0).
            if (choiceTaken && exitCode == 0)
            {
                try
                {
                    // Failure to start the app is logged but does not change the installer's exit
                    // code.
                    Process.Start(Path.Combine(InstallWorkflow.InstallPath(settings, _existingInstallation), "Docker Desktop.exe"),
                        settings.UISettings.ToFlags());
                }
                catch (Exception e)
                {
                    _logger.Error($"Failed to run the application: {e}");
                }
            }
            return exitCode;
        }
    }
}
