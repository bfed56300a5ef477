/*
 * Converts the stored disk size to mebibytes for the step to version 3: it loads the settings at
 * the path, divides DiskSizeMiB by 1024 * 1024, and saves them back.
 */
using System.Threading.Tasks;

namespace Docker.Core.Migration
{
    
    public class DiskSizeSettingsMigration : ISettingsMigration
    {
        private readonly IMigrationUtils _migrationUtils;

        public DiskSizeSettingsMigration(IMigrationUtils migrationUtils)
        {
            _migrationUtils = migrationUtils;
        }
        
        public int ToVersion() => 3;

        public Task MigrateAsync(string path)
        {
            var settings = _migrationUtils.LoadSettings<Settings>(path);
            // For example, 68719476736 becomes 65536.
            settings.DiskSizeMiB /= 1024 * 1024;
            _migrationUtils.SaveSettings(path, settings);

            return Task.CompletedTask;
        }
    }
}
