using System.Threading.Tasks;

namespace Docker.Core.Migration
{
    /// <summary>
    /// One step of the settings file upgrade.
    /// </summary>
    public interface ISettingsMigration
    {
        /// <summary>The settings version the file has after this step.</summary>
        int ToVersion();

        Task MigrateAsync(string path);
    }
}
