/*
 * Declares a single asynchronous migration step, bound to AppMigrator.
 */
using Docker.Core.Di;
using System.Threading.Tasks;

namespace Docker
{
    [ImplementedBy(typeof(AppMigrator))]
    public interface IAppMigrator
    {
        Task MigrateAsync();
    }
}
