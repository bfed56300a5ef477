using Docker.Core.Di;

namespace Docker.Core.Migration
{
    [ImplementedBy(typeof(MigrationUtils))]
    public interface IMigrationUtils
    {
        void SaveSettings<T>(string path, T settings);

        T LoadSettings<T>(string path);
    }
}
