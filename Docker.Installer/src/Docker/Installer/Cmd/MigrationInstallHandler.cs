using System;
using System.Security.Principal;
using CoreIdentity = Docker.Core.Identity;
using Docker.Core;
using Docker.Core.Logging;
using Docker.Installer.Analytics;
using Microsoft.Win32;

namespace Docker.Installer.Cmd
{
    /// <summary>
    /// Migrates a per-machine installation to per-user, then launches Docker Desktop as that user.
    /// </summary>
    internal class MigrationInstallHandler : ICommandHandler
    {
        private readonly IProcessEnvironmentDetector _uacModeDetector;
        private readonly IWizardVisualStateCallback _wizardUi;
        private readonly IAnalytics _analytics;
        private readonly ExistingInstallation _existingInstallation;
        private readonly IManifestBuilder _adminBuilder;
        private readonly IManifestBuilder _perUserBuilder;
        private readonly IVersion _version;
        private readonly IWindowsOsInfo _windowsOsInfo;
        private readonly ILogger _logger = new Logger(typeof(MigrationInstallHandler));

        public MigrationInstallHandler(
            IProcessEnvironmentDetector uacModeDetector,
            IWizardVisualStateCallback wizardUi,
            IAnalytics analytics,
            ExistingInstallation existingInstallation,
            IManifestBuilder adminBuilder,
            IManifestBuilder perUserBuilder,
            IVersion version,
            IWindowsOsInfo windowsOsInfo)
        {
            _uacModeDetector = uacModeDetector;
            _wizardUi = wizardUi;
            _analytics = analytics;
            _existingInstallation = existingInstallation;
            _adminBuilder = adminBuilder;
            _perUserBuilder = perUserBuilder;
            _version = version;
            _windowsOsInfo = windowsOsInfo;
        }

        /// <summary>
        /// A missing migration SID is filled with the current user's SID before any relaunch, so
        /// the elevated copy can check it is running as the same account.
        /// </summary>
        public int Run(InstallerSettings settings)
        {
            if (string.IsNullOrEmpty(settings.GlobalOverrides.MigrationUserSid))
            {
                var currentSid = CurrentSid();
                if (string.IsNullOrEmpty(currentSid))
                {
                    // With no SID the target profile is unknown, so the run stops rather than
                    // migrating into a guessed profile.
                    throw new InvalidOperationException("Could not determine the current user's SID; aborting migration to avoid installing into the wrong profile.");
                }
                settings.GlobalOverrides.MigrationUserSid = currentSid;
            }

            // Run the migration as the target user, which needs elevation and a safe relaunch location.
            var needsRelaunch = !CoreIdentity.IsAdministrator || _uacModeDetector.IsUnsafeLocation();
            if (needsRelaunch)
            {
                // The relaunch's exit code becomes this run's result; the migration itself happens
                // in the relaunched process.
                return _uacModeDetector.RelaunchAsAdmin(settings);
            }

            // After (possibly) relaunching as another account, re-check who is actually running.
            // A per-user installation always targets the running account, so if the UAC prompt was
            // answered with a different admin account we would migrate (and de-elevate) that other
            // account without ever consenting to their installation - stop instead.
            var targetSid = settings.GlobalOverrides.MigrationUserSid!;
            if (!MigrationUser.IsSameUser(targetSid, CurrentSid()))
            {
                throw new ArgumentException("Migrating to a per-user installation must be run as the user being migrated. It cannot be completed by elevating with a different administrator account. Sign in as an administrator and run the installer again.");
            }

            // These checks run before the workflow starts, so a data root in a directory that will
            // be removed stops the run before anything changes.
            DataRootCheck.ThrowIfUnderInstallDir(Paths.DefaultPerUserInstallationPath, DataRootCheck.FromFlags(settings.UISettings), _logger);
            // The source (admin) install root and the configured per-user target are BOTH removed/torn
            // down by the migration, so a recorded disk-image root inside either one would be destroyed.
            DataRootCheck.ThrowIfRecordedRootInside(_existingInstallation.BasePath, perUser: false, _logger);
            DataRootCheck.ThrowIfRecordedRootInside(Paths.DefaultPerUserInstallationPath, perUser: true, _logger);

            _logger.Info("Running admin→per-user migration");

            var workflow = new MigrationWorkflow(
                settings.InstallSettings.Package,
                _analytics,
                _existingInstallation,
                _adminBuilder,
                _perUserBuilder,
                settings,
                _version,
                _windowsOsInfo);

            _wizardUi.SetStateMachine(workflow);
            // The launcher runs only on success, and only under the same conditions as before the
            // migration, using the per-user default path.
            var result = _wizardUi.Start();

            if (result == ExitCodes.Success)
            {
                DockerDesktopLauncher.TryStart(Paths.DefaultPerUserInstallationPath, settings.UISettings, _logger, workflow.WasRunningBeforeMigration);
            }

            return result;
        }

        /// <summary>
        /// Returns null when the current Windows identity has no user SID.
        /// </summary>
        private static string? CurrentSid()
        {
            return WindowsIdentity.GetCurrent().User?.Value;
        }
    }
}
