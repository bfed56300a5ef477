/*
 * Exposes two POST endpoints under migrate: disk-path returns IBackendAppMigrator's result for the
 * old disk path sent as the raw body string, and app runs the full migration.
 */
using Docker.Backend.Migration;
using System.Web.Http;

namespace Docker.Backend.HttpAPI
{
    [RoutePrefix("migrate")]
    public class MigrationController : ApiController
    {
        private readonly IBackendAppMigrator _backendAppMigrator;

        public MigrationController(IBackendAppMigrator backendAppMigrator)
        {
            _backendAppMigrator = backendAppMigrator;
        }

        [Route("disk-path")]
        [HttpPost]
        public string MigrateDiskPath([FromBody] string oldDiskPath)
        {
            return _backendAppMigrator.MigrateDiskPath(oldDiskPath);
        }

        [Route("app")]
        [HttpPost]
        public void MigrateApp()
        {
            _backendAppMigrator.Migrate();
        }
    }
}
