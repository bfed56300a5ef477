/*
 * Defines the fixed state codes a virtual machine can report, and the contract for the Hyper-V
 * work the backend needs: creating, compacting, resizing and inspecting disks, creating, starting,
 * stopping and removing the VM, and reading its ID.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Threading.Tasks;
using Docker.Core;
using Docker.Core.Di;
using Microsoft.Win32;
using Microsoft.Windows.ComputeVirtualization;
using SimCim.Core;
using SimCim.Root.Virtualization.V2;
using SimCim.Root.Virtualization.V2.Operations;

namespace Docker.Backend
{
    /// <summary>
    /// Backed by ushort with fixed, non-consecutive values; a raw code with no member still casts
    /// but matches none of these names.
    /// </summary>
    public enum VMStatus : ushort
    {
        Unknown = 0,
        Running = 2,
        Stopped = 3,
        Paused = 32768,
        Suspended = 32769,
        Starting = 32770,
        Saving = 32773,
        Stopping = 32774,
        Pausing = 32776,
        Resuming = 32777,
        ForceShutdown = 32781
    }

    [ImplementedBy(typeof(HyperVInfrastructure))]
    public interface IHyperVInfrastructure
    {
        Task CompactVHDAsync(CompactVHDMode mode);
        Task CreateOrConfigureDockerVMAsync(VMCreationOptions options);
        Task CreateVHDXAsync(string path, ulong size);
        MsvmVirtualHardDiskSettingData GetVhdSettingData(string path);
        Task RemoveVMAsync(bool removeSwitch);
        Task ResizeVHDAsync(string path, ulong newSize);
        Task StartVMAsync();
        Task StopVMAsync(
            bool turnOff);

        string GetVMID();
    }
}
