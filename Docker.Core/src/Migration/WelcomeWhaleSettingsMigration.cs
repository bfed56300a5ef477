/*
 * A settings migration to version 6 that reads the same file twice, once for the old
 * displayedWelcomeWhale flag and once as full Settings, then copies the flag into
 * DisplayedTutorial and saves.
 */
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Docker.Core.Migration
{
    public class WelcomeWhaleSettingsMigration : ISettingsMigration
    {
        private readonly IMigrationUtils _migrationUtils;

        public WelcomeWhaleSettingsMigration(IMigrationUtils migrationUtils)
        {
            _migrationUtils = migrationUtils;
        }

        public int ToVersion()
        {
            return 6;
        }

        public Task MigrateAsync(string path)
        {
            var oldSettings = _migrationUtils.LoadSettings<WelcomeWhaleSettings>(path);
            var newSettings = _migrationUtils.LoadSettings<Settings>(path);

            newSettings.DisplayedTutorial = oldSettings.DisplayedWelcomeWhale;

            _migrationUtils.SaveSettings(path, newSettings);

            return Task.CompletedTask;
        }


        /// <summary>
        /// Maps only the old key; if that key is missing, the flag stays false.
        /// </summary>
        public class WelcomeWhaleSettings
        {
            [JsonProperty("displayedWelcomeWhale")]
            public bool DisplayedWelcomeWhale;
        }
    }
}
