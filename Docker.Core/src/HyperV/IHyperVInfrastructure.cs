namespace Docker.Core.HyperV;

using System.Threading.Tasks;

using Docker.Core.Di;

using Microsoft.Management.Infrastructure;

using SimCim.Root.Virtualization.V2;

/// <summary>
///     VHDX compaction mode
/// </summary>
public enum CompactVHDMode : ushort
{
    /// <summary>
    /// The values are explicit ushort codes; renumbering them changes what a passed or stored mode
    /// means.
    /// </summary>
    Full = 0,
    Quick = 1,
    Retrim = 2,
    Pretrimmed = 3,
    Prezeroed = 4
}

/// <summary>
/// Creates / configures the Docker Desktop VM and associated VHD
/// </summary>
[ImplementedBy(typeof(HyperVInfrastructure))]
public interface IHyperVInfrastructure
{
    /// <summary>
    /// Compact the VHDX
    /// </summary>
    /// <param name="mode">Compaction mode</param>
    Task CompactVHDAsync(CompactVHDMode mode);

    /// <summary>
    /// Configures the Docker Desktop VM instance
    /// </summary>
    /// <param name="options">VM configuration</param>
    Task CreateOrConfigureDockerVMAsync(VMCreationOptions options);

    /// <summary>
    /// Creates a VHDX file at path with disk size size
    /// </summary>
    Task CreateVHDXAsync(string path, ulong size);

    /// <summary>
    /// Gets the VHD settings data at the specified path
    /// </summary>
    MsvmVirtualHardDiskSettingData GetVhdSettingData(string path);

    /// <summary>
    /// Removes the Docker Desktop VM
    /// </summary>
    Task RemoveVMAsync();

    /// <summary>
    /// Resizes (increase only) the VHDX at path to size newSize
    /// </summary>
    Task ResizeVHDAsync(string path, ulong newSize);

    /// <summary>
    /// Starts the VM
    /// </summary>
    Task StartVMAsync();

    /// <summary>
    /// Stops the VM (by poweroff or shutdown)
    /// </summary>
    Task StopVMAsync(bool turnOff);

    /// <summary>
    /// Returns the ID of the Docker VM, or null if it does not exist.
    /// </summary>
    string GetVMID();
}
