/*
 * Runs an all-users install or update, relaunching itself when the current process can't do the
 * work. Run may hand off through RelaunchFromTemp. If that doesn't happen, it relaunches elevated
 * when this is an auto-update, the user isn't an administrator, or the location is unsafe.
 * Otherwise it builds an InstallWorkflow against HKLM and the chosen path and drives it through
 * the wizard UI. After an elevated relaunch succeeds, RelaunchAsAdmin may start Docker Desktop
 * from the same path that InstallPath picks.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Principal;
using Docker.Core;
using Docker.Core.Logging;
using Docker.Installer.Analytics;
using Microsoft.Win32;

namespace Docker.Installer.Cmd
{
    /// <summary>
    /// Installs or updates for all users, into the existing installation's path, the configured
    /// directory or the default path, in that order; it runs elevated from a safe location.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1031:DoNotCatchGeneralExceptionTypes")]
    internal class AdminInstallHandler : ICommandHandler
    {
        private readonly ILogger _logger = new Logger(typeof(AdminInstallHandler));
        private readonly IProcessEnvironmentDetector _uacModeDetector;
        private readonly IWizardVisualStateCallback _wizardUi;
        private readonly IAnalytics _analytics;
        private readonly ExistingInstallation _existingInstallation;
        private readonly IVersion _version;
        private readonly IWindowsOsInfo _windowsOsInfo;
        private readonly IManifestBuilder _manifestBuilder;

        public AdminInstallHandler(IProcessEnvironmentDetector uacModeDetector, IWizardVisualStateCallback wizardUi, IAnalytics analytics,
                              ExistingInstallation existingInstallation, IVersion version, IWindowsOsInfo windowsOsInfo, IManifestBuilder manifestBuilder)
        {
            _uacModeDetector = uacModeDetector;
            _wizardUi = wizardUi;
            _analytics = analytics;
            _existingInstallation = existingInstallation;
            _version = version;
            _windowsOsInfo = windowsOsInfo;
            _manifestBuilder = manifestBuilder;
        }

        public int Run(InstallerSettings settings)
        {
            if (_uacModeDetector.RelaunchFromTemp(settings, _existingInstallation))
            {
                return ExitCodes.Success;
            }

            // An auto-update always goes through the elevated relaunch, even when this process is
            // already an administrator in a safe location.
            if (settings.UISettings.AutoUpdate || !Identity.IsAdministrator || _uacModeDetector.IsUnsafeLocation())
            {
                return RelaunchAsAdmin(settings, null);
            }

            var installPath = InstallPath(settings, _existingInstallation);
            var workflow = new InstallWorkflow(settings.InstallSettings.Package, _analytics, installPath, Registry.LocalMachine,
                _existingInstallation, settings, _manifestBuilder, _version, _windowsOsInfo);
            _wizardUi.SetStateMachine(workflow);
            return _wizardUi.Start();
        }

        private int RelaunchAsAdmin(InstallerSettings settings, string installerPathOverride)
        {
            // This is computed before the relaunch, so it records whether a Docker Desktop process
            // was running before the elevated run, or whether the user asked for auto start.
            var choiceTaken = settings.UISettings.AutoCloseAndStartDocker ||
                              Process.GetProcessesByName("Docker Desktop").Length != 0;
            var exitCode = _uacModeDetector.RelaunchAsAdmin(settings);
            // Docker Desktop is started only when both hold, so a failed or cancelled elevated run
            // never launches the app.
            if (choiceTaken && exitCode == ExitCodes.Success)
            {
                try
                {
                    // The UI settings are passed on as command-line flags. A failure to start is
                    // only logged, and the relaunch's exit code is still returned.
                    Process.Start(Path.Combine(InstallPath(settings, _existingInstallation), "Docker Desktop.exe"),
                        settings.UISettings.ToFlags());
                }
                catch (Exception e)
                {
                    _logger.Error($"Failed to run the application: {e}");
                }
            }
            return exitCode;
        }

        /// <summary>
        /// With no existing installation and an empty InstallationDir, this yields
        /// DefaultAdminInstallationPath; an existing installation's BasePath wins even over a
        /// configured directory.
        /// </summary>
        private static string InstallPath(InstallerSettings settings, ExistingInstallation existingInstallation)
        {
            if (existingInstallation != null)
            {
                return existingInstallation.BasePath;
            }
            return string.IsNullOrEmpty(settings.GlobalOverrides.InstallationDir)
                ? Paths.DefaultAdminInstallationPath
                : settings.GlobalOverrides.InstallationDir;
        }
    }
}
