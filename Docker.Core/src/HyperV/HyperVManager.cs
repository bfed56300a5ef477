/*
 * Keeps the VM's disk, settings and state in line with a requested configuration, leaving every
 * WMI step to IHyperVInfrastructure. CreateOrConfigureAsync prepares the VHDX and stores the
 * options StartAsync needs, so it must run first on each instance; StartAsync throws until it has.
 * StartAsync stops an existing VM before applying and starting it. After each configuration the
 * disk's ACLs are set for the VM's current ID. CheckHyperVState stands apart and checks the
 * hypervisor and the vmms service.
 */
namespace Docker.Core.HyperV;

using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

using Docker.Core.BackendAPI;

/// <summary>
/// Runs the Linux VM: its disk in the data folder, its configuration, start and stop. The
/// configuration given to CreateOrConfigureAsync is applied again by every StartAsync.
/// </summary>
public class HyperVManager : IHyperV
{
    /// <summary>
    /// How long CheckHyperVState waits for vmms after starting it; WaitForStatus throws on timeout,
    /// and that is recorded as the service error.
    /// </summary>
    private static readonly TimeSpan VmmsStartTimeout = TimeSpan.FromSeconds(30);

    private readonly IHyperVInfrastructure _infrastructure;
    private readonly IVHDACLManager _vhdAclManager;
    private readonly IInfrastructureObjectScopeProvider _scopeProvider;
    private readonly ILogger _logger = new Logger(typeof(HyperVManager));
    /// <summary>
    /// Null until CreateOrConfigureAsync runs; held only in memory, so a new instance must be
    /// configured again.
    /// </summary>
    private VMCreationOptions? _options;

    /// <summary>Constructs an instance</summary>
    public HyperVManager(IHyperVInfrastructure infrastructure, IVHDACLManager vhdAclManager, IInfrastructureObjectScopeProvider scopeProvider)
    {
        _infrastructure = infrastructure;
        _vhdAclManager = vhdAclManager;
        _scopeProvider = scopeProvider;
    }

    /// <summary>
    /// Starts the Hyper-V management service when needed. Throws when there is no hypervisor or
    /// the service cannot run.
    /// </summary>
    public CheckVirtualizationResult CheckHyperVState()
    {
        var result = new CheckVirtualizationResult();
        using (var cimv2 = _scopeProvider.CreateRootCimV2())
        {
            // True when any row reports a boxed true; a null value counts as no hypervisor.
            result.HypervisorPresent = cimv2.CimSession.QueryInstances(@"root\cimv2", "WQL", "SELECT HypervisorPresent FROM Win32_ComputerSystem")
                .Any(c => c.CimInstanceProperties["HypervisorPresent"].Value is true);
        }

        var vmms = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == "vmms");
        result.VmmsServiceAvailable = vmms != null;
        if (vmms != null)
        {
            // Only a service not yet running is started; any exception while starting or waiting
            // is kept as text rather than thrown here.
            result.VmmsServiceAlreadyRunning = vmms.Status == ServiceControllerStatus.Running;
            if (!result.VmmsServiceAlreadyRunning)
            {
                try
                {
                    vmms.Start();
                    vmms.WaitForStatus(ServiceControllerStatus.Running, VmmsStartTimeout);
                }
                catch (Exception e)
                {
                    result.VmmsServiceError = e.Message;
                }
            }
        }

        // The message names one problem in this order: no hypervisor, then a service error, then a
        // missing service.
        if (!result.HypervisorPresent || !result.VmmsServiceAvailable || result.VmmsServiceError != null)
        {
            throw new DockerException("Hyper-V is not available: " +
                (!result.HypervisorPresent ? "no hypervisor is running" : result.VmmsServiceError ?? "the Virtual Machine Management service is not installed"));
        }

        return result;
    }

    /// <inheritdoc />
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        if (_options == null)
        {
            throw new InvalidOperationException("The VM has not been configured");
        }

        // An existing VM is stopped gracefully first, since CreateOrConfigureDockerVMAsync refuses
        // a VM that is not stopped.
        if (_infrastructure.GetVMID() != null)
        {
            await _infrastructure.StopVMAsync(false).ConfigureAwait(false);
        }

        await ApplyAsync(_options.Value).ConfigureAwait(false);
        // Cancellation is checked only between configuring and starting; the infrastructure calls
        // take no token.
        cancellationToken.ThrowIfCancellationRequested();
        await _infrastructure.StartVMAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Creates the disk when it is missing and grows it to the requested size; a disk is never
    /// shrunk.
    /// </summary>
    public async Task CreateOrConfigureAsync(string dataFolder, int cpus, int memoryMiB, int diskSizeMiB)
    {
        var vhdPath = Path.Combine(dataFolder, DiskPathHelper.VhdxName);
        // MiB to bytes in ulong, with the cast before the multiplications so they don't overflow
        // int: 65536 MiB becomes 68,719,476,736 bytes.
        var size = (ulong)diskSizeMiB * 1024 * 1024;
        Directory.CreateDirectory(dataFolder);
        if (!File.Exists(vhdPath))
        {
            await _infrastructure.CreateVHDXAsync(vhdPath, size).ConfigureAwait(false);
        }
        else if (_infrastructure.GetVhdSettingData(vhdPath).MaxInternalSize < size)
        {
            await _infrastructure.ResizeVHDAsync(vhdPath, size).ConfigureAwait(false);
        }

        _options = new VMCreationOptions
        {
            CPUs = cpus,
            MemoryMB = memoryMiB,
            VHDPath = vhdPath,
            VHDSize = size,
            DockerDesktopISO = Paths.InResourcesDir("docker-desktop.iso")
        };
        // The options are stored before ApplyAsync, so they stay set even when applying fails.
        await ApplyAsync(_options.Value).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public Task StopAsync()
    {
        return _infrastructure.StopVMAsync(false);
    }

    /// <inheritdoc />
    public async Task DestroyAsync(bool keepVolume, string dataFolder)
    {
        // The VM is removed first; the disk file is deleted only when it is not kept and exists.
        await _infrastructure.RemoveVMAsync().ConfigureAwait(false);
        var vhdPath = Path.Combine(dataFolder, DiskPathHelper.VhdxName);
        if (!keepVolume && File.Exists(vhdPath))
        {
            _logger.Info($"Deleting {vhdPath}");
            File.Delete(vhdPath);
        }
    }

    /// <inheritdoc />
    public string GetVMID()
    {
        return _infrastructure.GetVMID();
    }

    private async Task ApplyAsync(VMCreationOptions options)
    {
        await _infrastructure.CreateOrConfigureDockerVMAsync(options).ConfigureAwait(false);
        // The ID is read after configuring, so a VM created just now gets ACLs for its new ID.
        _vhdAclManager.SetVHDACLs(options.VHDPath, _infrastructure.GetVMID());
    }
}
