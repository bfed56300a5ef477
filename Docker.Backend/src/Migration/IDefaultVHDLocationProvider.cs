/*
 * Supplies the default virtual hard disk path used by migration.
 */
using Docker.Core.Di;

namespace Docker.Backend.Migration
{
    [ImplementedBy(typeof(DefaultVHDLocationProvider))]
    public interface IDefaultVHDLocationProvider
    {
        string GetDefaultVirtualHardDiskPath();
    }
}
