using Docker.Core.Di;

namespace Docker.Core
{
    [ImplementedBy(typeof(DiskPathHelper))]
    public interface IDiskPathHelper
    {
        /// <summary>
        /// The full path of a VM disk, refused unless it names a .vhdx file.
        /// </summary>
        string GetValidatedDiskPath(string path);

        /// <summary>
        /// The size in bytes of the disk the settings point at, -1 when there is none.
        /// </summary>
        long GetDiskSize(Settings settings);
    }
}
