/*
 * Runs app migration and maps an old disk path to a migrated path.
 */
using Docker.Core;
using Docker.Core.Di;

namespace Docker.Backend.Migration
{
    [ImplementedBy(typeof(BackendAppMigrator))]
    public interface IBackendAppMigrator
    {
        void Migrate();

        string MigrateDiskPath(string oldDiskPath);
    }
}
