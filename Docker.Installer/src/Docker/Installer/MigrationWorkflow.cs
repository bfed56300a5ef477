using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Docker.Core;
using Docker.Core.Logging;
using Docker.Installer.Analytics;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Docker.Installer
{
    /// <summary>
    /// Migrates an existing per-machine (admin) installation to a per-user installation by
    /// running a full admin uninstall (preserving user data) followed by a per-user install
    /// from the same installer package. The two phases are sequential so the per-user
    /// install only starts once the admin uninstall has completed.
    /// </summary>
    class MigrationWorkflow : IWizardStateMachine
    {
        private readonly string _package;
        private readonly IAnalytics _analytics;
        private readonly ExistingInstallation _existingInstallation;
        private readonly Manifest _adminManifest;
        private readonly IManifestBuilder _adminBuilder;
        private readonly IManifestBuilder _perUserBuilder;
        private readonly InstallerSettings _settings;
        private readonly IVersion _version;
        private readonly IWindowsOsInfo _windowsOsInfo;
        private readonly ILogger _logger = new Logger(typeof(MigrationWorkflow));
        private IWizardVisualStateCallback _callback;

        public MigrationWorkflow(string package, IAnalytics analytics, ExistingInstallation existingInstallation, IManifestBuilder adminBuilder, IManifestBuilder perUserBuilder, InstallerSettings settings, IVersion version, IWindowsOsInfo windowsOsInfo)
        {
            _package = package;
            _analytics = analytics;
            _existingInstallation = existingInstallation;
            // The admin manifest is only built when an installation exists; ProcessAsync turns a
            // null manifest into a failure.
            _adminManifest = existingInstallation == null ? null : adminBuilder.BuildForInstalled(settings, existingInstallation);
            _adminBuilder = adminBuilder;
            _perUserBuilder = perUserBuilder;
            _settings = settings;
            _version = version;
            _windowsOsInfo = windowsOsInfo;
        }

        public string Title => "Migrating Docker Desktop " + new Core.Version();

        /// <summary>
        /// Whether Docker was running when the migration started. Set from
        /// <see cref="DockerDesktopLauncher.IsRunning"/> during <see cref="ProcessAsync"/>, before
        /// the admin uninstall stops Docker.
        /// </summary>
        public bool WasRunningBeforeMigration { get; private set; }

        public void Initialize(IWizardVisualStateCallback callback)
        {
            _callback = callback;
        }

        public async Task<int> ProcessAsync(CancellationToken cancelToken)
        {
            // An MSI installation is rejected before anything is written or changed.
            if (_existingInstallation?.IsMsi == true)
            {
                _callback.SetFailureMessage("", "MSI installation detected",
                    "You need to uninstall the Docker Desktop MSI before migrating to a per-user installation.", null);
                return (int)ExitCode.ValidationFailed;
            }
            if (_adminManifest == null)
            {
                _callback.SetFailureMessage("", "Migration failed",
                    "No existing per-machine installation was found.", null);
                return (int)ExitCode.OperationFailed;
            }

            string version = _adminManifest.DisplayVersion;

            _callback.SetProgressState(new WizardProgress
            {
                Version = version,
                MainText = "Migrating to per-user installation...",
                IsIndeterminate = true
            });

            // Capture Docker's status before the admin uninstall tears it down.
            WasRunningBeforeMigration = DockerDesktopLauncher.IsRunning();

            // Pre-seed per-user settings BEFORE the admin uninstall.
            PreSeedPerUserSettings();

            // Write the migration state BEFORE the destructive admin teardown.
            if (!WriteState(MigrationPhase.Started))
            {
                // Failing here leaves nothing to roll back, because the teardown has not started
                // yet.
                _callback.SetFailureMessage(version, "Migration failed",
                    "Could not write the migration state file needed to recover from an interruption; your existing installation has not been changed.", null);
                return (int)ExitCode.OperationFailed;
            }

            // Keep the prepared package for the per-user install or a restore.
            _settings.GlobalOverrides.KeepPreparedPackage = true;

            try
            {
                // Step 1: full admin uninstall, but keep user data.
                _logger.Info("Migration step 1: tearing down per-machine installation (keeping user data)");
                var uninstall = new UninstallWorkflow(_analytics, _existingInstallation, _adminManifest, null, keepData: true);
                uninstall.Initialize(_callback);
                // The result of this write is ignored; only the Started write must succeed for the
                // migration to proceed.
                WriteState(MigrationPhase.TearingDown);
                int uninstallResult = await uninstall.ProcessAsync(cancelToken);
                if (uninstallResult != (int)ExitCode.Success)
                {
                    // Throwing sends even a partial teardown through rollback, which reinstalls
                    // the admin copy.
                    throw new Exception($"Admin teardown did not complete successfully (exit code {uninstallResult}); aborting migration.");
                }
                WriteState(MigrationPhase.AdminUninstalled);

                // Stop any lingering daemon/Desktop processes before per-user install.
                EnsureDockerProcessesStopped();

                // Step 2: per-user install (reuses the existing workflow).
                _logger.Info("Migration step 2: installing per-user");
                _callback.SetProgressState(new WizardProgress
                {
                    Version = version,
                    MainText = "Installing per-user version...",
                    IsIndeterminate = true
                });
                // The per-user install targets HKCU and the default per-user path and reuses the
                // same package.
                var install = new InstallWorkflow(_package, _analytics, Paths.DefaultPerUserInstallationPath, Registry.CurrentUser, existingEnv: null, _settings, _perUserBuilder, _version, _windowsOsInfo);
                install.Initialize(_callback);
                int installResult = await install.ProcessAsync(cancelToken);
                if (installResult != (int)ExitCode.Success)
                {
                    throw new Exception($"The per-user installation did not complete successfully (exit code {installResult}).");
                }

                // install-settings.json is deleted only after the per-user install succeeds,
                // because a restore still reads it.
                CleanupAfterSuccess();
                MigrationStateFile.Delete(Paths.MigrationStateJson, _logger);

                _callback.SetSuccessMessage(version, "Migrated to a per-user installation");
                return (int)ExitCode.Success;
            }
            catch (Exception e)
            {
                _logger.Error($"Migration failed: {e}");
                await RollbackMigration(e, version);
                return (int)ExitCode.OperationFailed;
            }
        }

        /// <summary>
        /// Persist the current migration phase to the migration state file.
        /// </summary>
        private bool WriteState(MigrationPhase phase, bool failed = false, string errorMessage = null)
        {
            return MigrationStateFile.Write(new MigrationState
            {
                Phase = phase,
                AdminBasePath = _existingInstallation.BasePath,
                PackagePath = _package,
                FromVersion = _existingInstallation.BuildNumber,
                Failed = failed,
                ErrorMessage = errorMessage
            }, Paths.MigrationStateJson, _logger);
        }

        /// <summary>
        /// Seed per-user install decisions (Windows-containers choice, license acceptance) into
        /// _settings.UISettings BEFORE the admin teardown runs.
        /// </summary>
        private void PreSeedPerUserSettings()
        {
            // Windows containers are never enabled for the per-user installation.
            _settings.UISettings.NoWindowsContainers = true;

            try
            {
                string settingsPath = Paths.InstallSettingsJson;
                if (File.Exists(settingsPath) && new FileInfo(settingsPath).Length > 0)
                {
                    var parsed = JObject.Parse(File.ReadAllText(settingsPath));
                    // Any recorded licenseTermsVersion counts as accepted; its value is not
                    // compared.
                    if (parsed.TryGetValue("licenseTermsVersion", StringComparison.OrdinalIgnoreCase, out _))
                        _settings.UISettings.AcceptLicense = true;
                }
            }
            catch (Exception ex)
            {
                // A failure here only loses the pre-seeding; the migration still continues.
                _logger.Warning("Could not read admin install-settings for pre-seeding: " + ex.Message);
            }
        }

        /// <summary>
        /// Final cleanup after a successful migration only: delete the per-machine install-settings.json.
        /// </summary>
        private void CleanupAfterSuccess()
        {
            try
            {
                if (File.Exists(Paths.InstallSettingsJson))
                    File.Delete(Paths.InstallSettingsJson);
            }
            catch (Exception ex)
            {
                _logger.Warning("Failed to delete admin install-settings.json: " + ex.Message);
            }
        }

        /// <summary>
        /// Kill any Docker process that the admin uninstall might not have caught.
        /// </summary>
        private void EnsureDockerProcessesStopped()
        {
            foreach (var name in DockerProcessNames.All)
            {
                foreach (var p in Process.GetProcessesByName(name))
                {
                    try
                    {
                        // The list is a snapshot, so a process may already have exited; the 5 s
                        // wait only logs on timeout and does not fail.
                        if (p.HasExited) continue;
                        _logger.Info($"Killing lingering {p.ProcessName} process with PID {p.Id}");
                        p.Kill();
                        if (!p.WaitForExit(5000))
                        {
                            _logger.Warning($"Process {p.ProcessName} with PID {p.Id} did not exit after kill");
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Warning($"Failed to kill {name}: {e.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Roll back a failed migration: remove the partial per-user copy and try to restore the
        /// admin installation. If the restore fails, a failed migration state is persisted and the
        /// user is asked to reinstall manually.
        /// </summary>
        private async Task RollbackMigration(Exception failure, string version)
        {
            _callback.SetProgressState(new WizardProgress
            {
                Version = version,
                MainText = "Migration failed, restoring previous installation...",
                IsIndeterminate = true
            });

            // Drop the partial per-user copy first.
            FileSystem.TryToDeleteDirectory(Paths.DefaultPerUserInstallationPath, recursive: true);

            bool restored = await TryRestoreAdminInstall();
            if (restored)
            {
                MigrationStateFile.Delete(Paths.MigrationStateJson, _logger);
                _logger.Warning("Migration failed; the previous per-machine installation was restored (not migrated to per-user).");
                _callback.SetFailureMessage(version, "Migration failed — previous installation restored",
                    $"Your per-machine installation of Docker Desktop {version} was restored.\n\nError: {failure.Message}", null);
            }
            else
            {
                // The Failed flag is persisted with phase AdminUninstalled, so the next start
                // knows the admin copy is gone.
                WriteState(MigrationPhase.AdminUninstalled, failed: true, failure.Message);
                _logger.Error("Migration failed and the previous installation could not be restored; a manual reinstall is required.");
                _callback.SetFailureMessage(version, "Migration failed — manual reinstall needed",
                    $"The migration could not be completed and the previous installation could not be fully restored. Please re-download and reinstall Docker Desktop.\n\nError: {failure.Message}", null);
            }
        }

        /// <summary>
        /// Re-run the admin install to put the user back where they were. Requires the original
        /// installer package to still be on disk (we keep it via GlobalOverrides.KeepPreparedPackage).
        /// </summary>
        private async Task<bool> TryRestoreAdminInstall()
        {
            // The package may be a file or an unpacked directory; either one is enough.
            if (string.IsNullOrEmpty(_package) || (!File.Exists(_package) && !Directory.Exists(_package)))
            {
                _logger.Error("Cannot restore admin installation: installer package is unavailable.");
                return false;
            }

            bool savedUser = _settings.GlobalOverrides.User;
            bool savedMigrate = _settings.GlobalOverrides.MigrateFromAdmin;
            // Clearing these overrides makes the restore run as a machine install rather than as
            // another migration.
            _settings.GlobalOverrides.User = false;
            _settings.GlobalOverrides.MigrateFromAdmin = false;
            try
            {
                // Reinstall into the original per-machine installation root.
                var restore = new InstallWorkflow(_package, _analytics, _existingInstallation.BasePath, Registry.LocalMachine, existingEnv: null, _settings, _adminBuilder, _version, _windowsOsInfo);
                restore.Initialize(_callback);
                // Not cancellable, so a cancelled migration can still be restored.
                int result = await restore.ProcessAsync(CancellationToken.None);
                return result == (int)ExitCode.Success;
            }
            catch (Exception e)
            {
                _logger.Error($"Failed to restore admin installation: {e}");
                return false;
            }
            finally
            {
                // The overrides are restored even if the restore throws, leaving the settings as
                // the caller had them.
                _settings.GlobalOverrides.User = savedUser;
                _settings.GlobalOverrides.MigrateFromAdmin = savedMigrate;
            }
        }
    }
}
