namespace Docker.Core.HyperV;

using System.Threading;
using System.Threading.Tasks;

using Docker.Core.BackendAPI;
using Docker.Core.Di;
using Docker.Core.IpAddress;
using Docker.Core.Logging;

/// <summary>Service to manage the HyperV VM</summary>
[ImplementedBy(typeof(HyperVManager))]
public interface IHyperV
{
    /// <summary>Determines if HyperV has been properly enabled on the system</summary>
    CheckVirtualizationResult CheckHyperVState();

    /// <summary>Creates a new VM or reconfigures the existing VM to use the provided ISO</summary>
    /// <param name="cancellationToken">cancellation token</param>
    Task StartAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Creates a new VM or reconfigures the existing VM to use the provided ISO, using the provided configuration
    /// This differs from <see cref="StartAsync"/> in that is does not stop the VM, or start it.
    /// </summary>
    Task CreateOrConfigureAsync(string dataFolder, int cpus, int memoryMiB, int diskSizeMiB);

    /// <summary>
    ///     Stops the VM
    /// </summary>
    Task StopAsync();

    /// <summary>
    ///     Stops and destroys the VM
    /// </summary>
    Task DestroyAsync(bool keepVolume, string dataFolder);

    /// <summary>
    ///     Returns the VM ID on Hyper-V, or null if it does not exist
    /// </summary>
    string GetVMID();
}
