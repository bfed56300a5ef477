using System.Threading.Tasks;

namespace Docker.Core.Migration
{
    public class VpnKitCIDRSettingsMigration : ISettingsMigration
    {
        private readonly IMigrationUtils _migrationUtils;

        public VpnKitCIDRSettingsMigration(IMigrationUtils migrationUtils)
        {
            _migrationUtils = migrationUtils;
        }

        /// <summary>
        /// Settings version this migration brings the file to.
        /// </summary>
        public int ToVersion()
        {
            return 4;
        }

        /// <summary>
        /// Sets VpnkitCIDR unconditionally, overwriting any previous value, then writes the file
        /// back.
        /// </summary>
        public Task MigrateAsync(string path)
        {
            var settings = _migrationUtils.LoadSettings<Settings>(path);
            settings.VpnkitCIDR = "192.168.65.0/28";
            _migrationUtils.SaveSettings(path, settings);
            return Task.CompletedTask;
        }
    }
}
