/*
 * Contract for loading, saving and resetting daemon configuration JSON per container engine mode,
 * with DaemonConfigLoader named as implementation.
 */
using Docker.Core;
using System.Threading.Tasks;

namespace Docker.ApiServices.DaemonConfig
{
    [Core.Di.ImplementedBy(typeof(DaemonConfigLoader))]
    public interface IDaemonConfigLoader
    {
        Task Reset();
        Task<string> GetAsync(ContainerEngineMode mode);
        Task SaveAsync(ContainerEngineMode mode, string config);
    }
}
