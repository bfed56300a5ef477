/*
 * Moves the legacy V1 disk path into DataFolder for the step to version 5. It loads the settings
 * at the given path, asks the backend to migrate the disk path, and saves the result back to the
 * same path.
 */
using System.Threading.Tasks;
using Docker.Core.BackendAPI;

namespace Docker.Core.Migration
{
    
    public class DataFolderSettingsMigration : ISettingsMigration
    {
        private readonly IBackendAPIClient _backendAPI;
        private readonly IMigrationUtils _migrationUtils;

        public DataFolderSettingsMigration(IBackendAPIClient backendAPI,
                                           IMigrationUtils migrationUtils)
        {
            _backendAPI = backendAPI;
            _migrationUtils = migrationUtils;
        }
        
        public int ToVersion() => 5;

        public async Task MigrateAsync(string path)
        {
            var settings = _migrationUtils.LoadSettings<Settings>(path);

            var newPath = await _backendAPI.MigrateDiskPathAsync(settings.V1DiskPath)
                                           .ConfigureAwait(false);

            // A null or empty answer leaves DataFolder as it was. V1DiskPath is cleared in both
            // cases.
            if (!string.IsNullOrEmpty(newPath)) {
                settings.DataFolder = newPath;
            }

            settings.V1DiskPath = null;
            _migrationUtils.SaveSettings(path, settings);
        }
    }
}
