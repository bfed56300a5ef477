/*
 * Brings the settings JSON file up to the current settings version by running a chain of migration
 * steps against it on disk. MigrateAsync first loads the file with the current Settings model. If
 * that load throws, it runs a legacy-format migration and loads again. It then runs, in list
 * order, every step whose target version is above the loaded version. After each step it reloads
 * the file, stamps the step's target version and saves it back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Docker.Core.Migration;
using Docker.Core;
using Newtonsoft.Json;

namespace Docker
{
    public class AppMigrator : IAppMigrator
    {
        private readonly string _settingsFile;
        private readonly ISettingsMigration _legacyMigration;
        private readonly IMigrationUtils _migrationUtils;

        /// <summary>
        /// Steps run in the list order fixed by the constructor; they are not sorted by target
        /// version.
        /// </summary>
        private readonly List<ISettingsMigration> _migrations;

        private readonly Logger _log = new Logger(typeof(AppMigrator));

        public AppMigrator(
            IMigrationUtils migrationUtils,
            LegacySettingsMigration legacyMigration,
            DiskSizeSettingsMigration diskSizeSettingsMigration,
            VpnKitCIDRSettingsMigration vpnKitCidrSettingsMigration,
            DataFolderSettingsMigration dataFolderSettingsMigration,
            WelcomeWhaleSettingsMigration welcomeWhaleSettingsMigration
        )
        {
            _settingsFile = Paths.EnsureParentDirectoryIsCreated(Paths.SettingsJson);
            _migrationUtils = migrationUtils;
            _legacyMigration = legacyMigration;
            _migrations = new List<ISettingsMigration>
            {
                diskSizeSettingsMigration,
                vpnKitCidrSettingsMigration,
                dataFolderSettingsMigration,
                welcomeWhaleSettingsMigration,
            };
        }

        // Used for Testability
        internal AppMigrator(
            string settingsFile,
            ISettingsMigration legacyMigration,
            IMigrationUtils migrationUtils,
            List<ISettingsMigration> migrations
        )
        {
            _settingsFile = settingsFile;
            _legacyMigration = legacyMigration;
            _migrationUtils = migrationUtils;
            _migrations = migrations;
        }

        /// <summary>
        /// Returns quietly when the file is missing or empty, or unreadable in both the current and
        /// legacy formats; a failing step is logged and rethrown.
        /// </summary>
        public async Task MigrateAsync()
        {
            // We don't have a settings file, so we don't do any migration.
            if (!File.Exists(_settingsFile) || new FileInfo(_settingsFile).Length == 0) { return; }

            // Load the current version
            Settings settings;
            try
            {
                settings = _migrationUtils.LoadSettings<Settings>(_settingsFile);
            }
            catch (Exception ex)
            {
                try
                {
                    _log.Info(
                        $"Could not load settings with current model. Error was {ex.Message}. Trying to migrate from legacy"
                    );
                    await _legacyMigration.MigrateAsync(_settingsFile).ConfigureAwait(false);

                    // Need to reload settings file with current model
                    settings = _migrationUtils.LoadSettings<Settings>(_settingsFile);
                }
                catch (Exception exLegacy)
                {
                    _log.Warning(
                        $"Could not load settings in legacy format. Errors was {exLegacy.Message}. Skipping"
                    );
                    // Migration is abandoned with no steps run, leaving the file in whatever state
                    // the legacy migration left it.
                    return;
                }
            }

            // This is read once and not updated inside the loop, so each step is compared with the
            // version found before any step ran; for example, loaded version 2 with steps
            // targeting 3 and 4 runs both, saving version 3 and then 4.
            var currentVersion = settings.SettingsVersion;
            _log.Info($"Current version: {currentVersion}. Latest version: {Settings.LatestVersion}");

            foreach (var migration in _migrations)
            {
                if (currentVersion < migration.ToVersion())
                {
                    _log.Info($"Migrating to version {migration.ToVersion()}");

                    // Run migration
                    try
                    {
                        await migration.MigrateAsync(_settingsFile)
                            .ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _log.Error($"Error migration to version {migration.ToVersion()}. Error was {ex.Message}");
                        // Rethrowing stops the loop; steps that already finished have been saved
                        // with their versions, so a later run starts from the last saved version.
                        throw;
                    }

                    // Reload settings
                    settings = _migrationUtils.LoadSettings<Settings>(_settingsFile);

                    // Set new version
                    settings.SettingsVersion = migration.ToVersion();

                    // Save new settings
                    _migrationUtils.SaveSettings(_settingsFile, settings);
                }
            }
        }
    }
}
