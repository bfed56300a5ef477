using System.Threading;
using System.Threading.Tasks;
using Docker.Core.Di;
using Docker.Core.Features;

namespace Docker.Core.BackendAPI
{
    /// <summary>
    /// Client of the privileged service's HTTP API.
    /// </summary>
    [ImplementedBy(typeof(BackendAPIClient))]
    public interface IBackendAPIClient
    {
        Task<FeatureCheckResult> CheckFeaturesAsync(CancellationToken cancellationToken, params Feature[] features);

        Task UpdateHostsAsync(CancellationToken cancellationToken);

        Task StartWindowsContainersAsync(Settings settings, string daemonJSON, string userCertsDir, CancellationToken cancellationToken);

        Task StopWindowsContainersAsync(CancellationToken cancellationToken);

        Task DestroyWindowsContainersAsync(Settings settings, CancellationToken cancellationToken);

        Task<bool> IsWindowsContainersServiceRunningAsync(CancellationToken cancellationToken);

        Task CreateHyperVVMAsync(Settings settings, CancellationToken cancellationToken);

        /// <summary>Returns the ID of the started VM.</summary>
        Task<string> StartHyperVVMAsync(Settings settings, CancellationToken cancellationToken);

        Task StopHyperVVMAsync(CancellationToken cancellationToken);

        /// <summary>Throws when the hypervisor cannot be used.</summary>
        Task CheckHypervisorEnabled(CancellationToken cancellationToken);

        Task DestroyHyperVVMAsync(Settings settings, bool keepDisk, CancellationToken cancellationToken);

        /// <summary>Returns the new data folder, or null or "" to keep the current one.</summary>
        Task<string> MigrateDiskPathAsync(string oldDiskPath);

        /// <summary>The size of the virtual disk in bytes, -1 when it cannot be read.</summary>
        Task<long> TryGetVhdxSize(string path);

        Task EnableVersionPackAsync(string version, Settings settings);

        Task ToggleUseCloudCliAsync(bool enable);

        Task MigrateAppAsync();

        Task MoveHyperVDataFolderAsync(string fromDir, string toDir);

        Task StartWindowsDaemonProtectedProxyAsync(Settings settings);

        Task StopWindowsDaemonProtectedProxyAsync();
    }
}
