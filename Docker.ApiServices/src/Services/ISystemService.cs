/*
 * Reports the disk usage of a given path as a SystemFileSize.
 */
using Docker.Core.Di;

namespace Docker.ApiServices.Services
{
    [ImplementedBy(typeof(SystemService))]
    public interface ISystemService
    {
        SystemFileSize GetDiskUsage(string path);
    }
}
