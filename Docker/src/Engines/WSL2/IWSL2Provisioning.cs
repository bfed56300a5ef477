/*
 * Declares the WSL distro lifecycle: provisioning into a data directory, unprovisioning with an
 * option to keep data, checking whether the main distro is present, and terminating the distros.
 */
using System.Threading;
using System.Threading.Tasks;
using Docker.Core.Di;

namespace Docker.Engines.WSL2
{
    [ImplementedBy(typeof(WSL2Provisioning))]
    public interface IWSL2Provisioning
    {
        Task ProvisionAsync(string dataDir, CancellationToken cancelToken);

        Task UnprovisionAsync(bool keepData);

        Task<bool> IsMainDistroDeployedAsync();

        Task TerminateDistrosAsync();
    }
}
