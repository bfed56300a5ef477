/*
 * Drives the Hyper-V WMI provider for the single VM found by its element name. Each public method
 * opens its own Connection, looks the VM up, builds or edits CIM setting instances, and hands them
 * as serialized text to the management or image service. InvokeAsync is the common exit: it runs
 * the method and, for a job-started return code, waits on the job through the connection's
 * monitor, turning any non-success into a DockerException. FindVM, Settings, Components and
 * Defaults walk WMI associations from the VM to its settings and resources, while Get, Set,
 * Serialize and Parameter wrap property access and marshalling.
 */
namespace Docker.Core.HyperV;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Serialization;

using SimCim.Core;
using SimCim.Root.Virtualization.V2;

using CimMethodResult = Microsoft.Management.Infrastructure.CimMethodResult;

/// <summary>
/// Manages the VM named DockerDesktopVM and its disks through the Hyper-V WMI provider
/// (root\virtualization\v2). Methods that start a job wait for it through HyperVTaskMonitor.
/// </summary>
public class HyperVInfrastructure : IHyperVInfrastructure
{
    private const string Namespace = @"root\virtualization\v2";
    private const string VMName = "DockerDesktopVM";
    /// <summary>
    /// Return code of a provider method that has started an asynchronous job instead of finishing;
    /// InvokeAsync then waits on the job.
    /// </summary>
    private const uint JobStarted = 4096;
    /// <summary>
    /// JobState a finished job must reach; InvokeAsync treats any other end state as failure.
    /// </summary>
    private const ushort JobCompleted = 7;
    /// <summary>
    /// ResourceSubType that AttachAsync matches, together with Address, to pick the controller a
    /// new drive is added to.
    /// </summary>
    private const string IdeController = "Microsoft:Hyper-V:Emulated IDE Controller";
    /// <summary>
    /// Upper bound on how long StopVMAsync polls for a guest shutdown before it forces the stopped
    /// state.
    /// </summary>
    private static readonly TimeSpan ShutdownTimeout = TimeSpan.FromSeconds(60);

    private readonly IInfrastructureObjectScopeProvider _scopeProvider;
    private readonly ILogger _logger = new Logger(typeof(HyperVInfrastructure));

    /// <summary>Constructs an instance</summary>
    public HyperVInfrastructure(IInfrastructureObjectScopeProvider scopeProvider)
    {
        _scopeProvider = scopeProvider;
    }

    /// <inheritdoc />
    public async Task CompactVHDAsync(CompactVHDMode mode)
    {
        using var c = new Connection(_scopeProvider);
        var vm = FindVM(c) ?? throw new InvalidOperationException("The VM does not exist");
        // The disk is the first storage allocation of subtype Virtual Hard Disk; its path is the
        // first HostResource entry.
        var disk = Components(c, Settings(c, vm), "Msvm_StorageAllocationSettingData")
            .FirstOrDefault(s => Get<string>(s, "ResourceSubType") == "Microsoft:Hyper-V:Virtual Hard Disk");
        var path = disk == null ? null : Get<string[]>(disk, "HostResource")?.FirstOrDefault();
        // A VM with no such disk or no path returns without compacting, unlike a missing VM, which
        // throws above.
        if (path == null)
        {
            return;
        }

        _logger.Info($"Compacting {path} ({mode})");
        // The mode is passed as its numeric value, so the CompactVHDMode underlying values are
        // what the provider receives.
        await InvokeAsync(c, Service(c, "Msvm_ImageManagementService"), "CompactVirtualHardDisk",
            Parameter("Path", path, CimType.String), Parameter("Mode", (ushort)mode, CimType.UInt16)).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task CreateOrConfigureDockerVMAsync(VMCreationOptions options)
    {
        using var c = new Connection(_scopeProvider);
        // A missing VM is defined from a fresh settings instance carrying only name and subtype;
        // an existing VM is only reconfigured, and only when stopped.
        var vm = FindVM(c);
        if (vm == null)
        {
            _logger.Info($"Creating VM {VMName}");
            var system = New(c, "Msvm_VirtualSystemSettingData");
            Set(system, "ElementName", VMName);
            Set(system, "VirtualSystemSubType", "Microsoft:Hyper-V:SubType:1");
            var defined = await InvokeAsync(c, Service(c, "Msvm_VirtualSystemManagementService"), "DefineSystem",
                Parameter("SystemSettings", Serialize(system), CimType.String)).ConfigureAwait(false);
            // DefineSystem returns only a reference in ResultingSystem; it is read again to get a
            // full instance whose associations the next steps walk.
            vm = c.Session.GetInstance(Namespace, (CimInstance)defined.OutParameters["ResultingSystem"].Value);
        }
        else if (State(vm) != (ushort)VMStatus.Stopped)
        {
            throw new InvalidOperationException("The VM must be stopped to be configured");
        }

        // First throws when the VM has no settings, no processor or no memory component.
        var settings = Settings(c, vm);
        var processor = Components(c, settings, "Msvm_ProcessorSettingData").First();
        Set(processor, "VirtualQuantity", (ulong)options.CPUs);
        var memory = Components(c, settings, "Msvm_MemorySettingData").First();
        // Dynamic memory is turned off and VirtualQuantity, Reservation and Limit all get
        // MemoryMB, so the amount is fixed: 2048 gives exactly 2048 MiB.
        Set(memory, "DynamicMemoryEnabled", false);
        foreach (var name in new[] { "VirtualQuantity", "Reservation", "Limit" })
        {
            Set(memory, name, (ulong)options.MemoryMB);
        }

        // Processor and memory changes go to the provider in one ModifyResourceSettings call.
        await ModifyAsync(c, processor, memory).ConfigureAwait(false);
        // The hard disk goes to controller address 0 and the ISO to address 1; each call reuses an
        // existing medium of the same type and rewrites its path only when it differs.
        await AttachAsync(c, settings, "0", "Microsoft:Hyper-V:Synthetic Disk Drive", "Microsoft:Hyper-V:Virtual Hard Disk", options.VHDPath).ConfigureAwait(false);
        await AttachAsync(c, settings, "1", "Microsoft:Hyper-V:Synthetic DVD Drive", "Microsoft:Hyper-V:Virtual CD/DVD Disk", options.DockerDesktopISO).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task CreateVHDXAsync(string path, ulong size)
    {
        using var c = new Connection(_scopeProvider);
        var disk = New(c, "Msvm_VirtualHardDiskSettingData");
        Set(disk, "Path", path);
        Set(disk, "Type", (ushort)3); // dynamically expanding
        Set(disk, "Format", (ushort)3); // VHDX
        // size is in bytes; HyperVManager converts its MiB value before calling.
        Set(disk, "MaxInternalSize", size);
        await InvokeAsync(c, Service(c, "Msvm_ImageManagementService"), "CreateVirtualHardDisk",
            Parameter("VirtualDiskSettingData", Serialize(disk), CimType.String)).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public MsvmVirtualHardDiskSettingData GetVhdSettingData(string path)
    {
        using var c = new Connection(_scopeProvider);
        // The async invoke is blocked on, so this call returns only after any job it started has
        // ended.
        var result = InvokeAsync(c, Service(c, "Msvm_ImageManagementService"), "GetVirtualHardDiskSettingData",
            Parameter("Path", path, CimType.String)).GetAwaiter().GetResult();
        // SettingData comes back as embedded-instance text; it is turned back into UTF-16 bytes so
        // CimDeserializer can parse it, the reverse of Serialize.
        var data = Encoding.Unicode.GetBytes((string)result.OutParameters["SettingData"].Value);
        uint offset = 0;
        // The deserializer advances offset; only the first instance in the data is read.
        var instance = CimDeserializer.Create().DeserializeInstance(data, ref offset);
        // The mapper wraps the raw instance in the typed class while the connection is still open.
        return (MsvmVirtualHardDiskSettingData)c.Scope.Mapper.Create(c.Scope, instance);
    }

    /// <inheritdoc />
    public async Task RemoveVMAsync()
    {
        using var c = new Connection(_scopeProvider);
        // With no VM there is nothing to remove.
        var vm = FindVM(c);
        if (vm == null)
        {
            return;
        }

        // The VM is forced to Stopped by a state change, not a guest shutdown, before
        // DestroySystem runs.
        await RequestStateAsync(c, vm, VMStatus.Stopped).ConfigureAwait(false);
        _logger.Info($"Removing VM {VMName}");
        await InvokeAsync(c, Service(c, "Msvm_VirtualSystemManagementService"), "DestroySystem",
            Parameter("AffectedSystem", vm, CimType.Reference)).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task ResizeVHDAsync(string path, ulong newSize)
    {
        using var c = new Connection(_scopeProvider);
        // newSize is the new maximum internal size in bytes; HyperVManager calls this only to grow
        // a disk.
        await InvokeAsync(c, Service(c, "Msvm_ImageManagementService"), "ResizeVirtualHardDisk",
            Parameter("Path", path, CimType.String), Parameter("MaxInternalSize", newSize, CimType.UInt64)).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task StartVMAsync()
    {
        using var c = new Connection(_scopeProvider);
        var vm = FindVM(c) ?? throw new InvalidOperationException("The VM does not exist");
        // A VM already running is left alone, as RequestStateAsync skips a state the VM already
        // has.
        await RequestStateAsync(c, vm, VMStatus.Running).ConfigureAwait(false);
    }

    /// <summary>
    /// A shutdown asks the guest to power off and waits for it; a guest that does not stop in time
    /// is turned off.
    /// </summary>
    public async Task StopVMAsync(bool turnOff)
    {
        using var c = new Connection(_scopeProvider);
        var vm = FindVM(c) ?? throw new InvalidOperationException("The VM does not exist");
        // The state checked here is the one FindVM fetched.
        if (State(vm) == (ushort)VMStatus.Stopped)
        {
            return;
        }

        // turnOff skips the guest shutdown component; a VM without one is likewise turned off
        // directly below.
        var shutdown = turnOff ? null : c.Session.EnumerateAssociatedInstances(Namespace, vm, "Msvm_SystemDevice", "Msvm_ShutdownComponent", null, null).FirstOrDefault();
        if (shutdown != null)
        {
            try
            {
                await InvokeAsync(c, shutdown, "InitiateShutdown",
                    Parameter("Force", true, CimType.Boolean), Parameter("Reason", "Docker Desktop is stopping", CimType.String)).ConfigureAwait(false);
                var giveUp = DateTime.Now + ShutdownTimeout;
                // The VM is read again every 500 ms until it reports Stopped or ShutdownTimeout
                // passes; vm is reassigned so the last-read instance is the one handed on.
                while (DateTime.Now < giveUp && State(vm = c.Session.GetInstance(Namespace, vm)) != (ushort)VMStatus.Stopped)
                {
                    await Task.Delay(500).ConfigureAwait(false);
                }
            }
            catch (DockerException e)
            {
                // Only DockerException, which InvokeAsync throws for a failed call, is caught
                // here; a timed-out wait is not an error and falls through as well.
                _logger.Warning($"Shutdown of the VM failed, turning it off: {e.Message}");
            }
        }

        // In every case the VM ends up forced to Stopped; RequestStateAsync reads it again and
        // sends nothing when the guest has already stopped.
        await RequestStateAsync(c, vm, VMStatus.Stopped).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public string GetVMID()
    {
        using var c = new Connection(_scopeProvider);
        var vm = FindVM(c);
        // Null when no VM exists.
        return vm == null ? null : Get<string>(vm, "Name");
    }

    private static CimInstance FindVM(Connection c)
    {
        // Matches on ElementName; no match returns null, and more than one match throws
        // MultipleVMFoundException instead of picking one.
        var vms = c.Session.QueryInstances(Namespace, "WQL", $"SELECT * FROM Msvm_ComputerSystem WHERE ElementName = '{VMName}'").ToList();
        if (vms.Count > 1)
        {
            throw new MultipleVMFoundException();
        }

        return vms.FirstOrDefault();
    }

    /// <summary>
    /// Convert accepts whatever integer type the provider returns for EnabledState, so it can be
    /// compared with VMStatus values.
    /// </summary>
    private static ushort State(CimInstance vm) => Convert.ToUInt16(vm.CimInstanceProperties["EnabledState"].Value);

    private async Task RequestStateAsync(Connection c, CimInstance vm, VMStatus state)
    {
        // The instance is read again because a caller's copy may hold an old state; a request for
        // the current state is then skipped rather than sent.
        vm = c.Session.GetInstance(Namespace, vm);
        if (State(vm) == (ushort)state)
        {
            return;
        }

        _logger.Info($"VM {VMName} goes to state {state}");
        await InvokeAsync(c, vm, "RequestStateChange", Parameter("RequestedState", (ushort)state, CimType.UInt16)).ConfigureAwait(false);
    }

    /// <summary>
    /// Puts the medium at path in the drive at the given address of IDE controller 0 (hard disk)
    /// or 1 (DVD), adding the drive when it is missing.
    /// </summary>
    private async Task AttachAsync(Connection c, CimInstance settings, string controllerAddress, string driveType, string mediaType, string path)
    {
        // Media are matched by subtype only, so one medium of each type is handled and the first
        // found is the one updated.
        var media = Components(c, settings, "Msvm_StorageAllocationSettingData").FirstOrDefault(m => Get<string>(m, "ResourceSubType") == mediaType);
        if (media != null)
        {
            // Only the first HostResource entry is compared; a differing path is replaced by a
            // one-entry array.
            if (Get<string[]>(media, "HostResource")?.FirstOrDefault() != path)
            {
                Set(media, "HostResource", new[] { path });
                await ModifyAsync(c, media).ConfigureAwait(false);
            }

            return;
        }

        // First throws when the VM lacks a controller of this kind at this address.
        var controller = Components(c, settings, "Msvm_ResourceAllocationSettingData")
            .First(r => Get<string>(r, "ResourceSubType") == IdeController && Get<string>(r, "Address") == controllerAddress);
        // The new drive starts from the pool's default settings and sits at slot 0 of the
        // controller; the drive AddAsync returns is the one whose path becomes the medium's
        // parent.
        var drive = Defaults(c, driveType);
        Set(drive, "Parent", PathOf(c, controller));
        Set(drive, "AddressOnParent", "0");
        var addedDrive = await AddAsync(c, settings, drive).ConfigureAwait(false);
        var medium = Defaults(c, mediaType);
        Set(medium, "Parent", PathOf(c, addedDrive));
        Set(medium, "HostResource", new[] { path });
        await AddAsync(c, settings, medium).ConfigureAwait(false);
    }

    private async Task ModifyAsync(Connection c, params CimInstance[] resources)
    {
        // Every resource goes in the same call as an embedded-instance string.
        await InvokeAsync(c, Service(c, "Msvm_VirtualSystemManagementService"), "ModifyResourceSettings",
            Parameter("ResourceSettings", resources.Select(Serialize).ToArray(), CimType.StringArray)).ConfigureAwait(false);
    }

    private async Task<CimInstance> AddAsync(Connection c, CimInstance settings, CimInstance resource)
    {
        var result = await InvokeAsync(c, Service(c, "Msvm_VirtualSystemManagementService"), "AddResourceSettings",
            Parameter("AffectedConfiguration", settings, CimType.Reference),
            Parameter("ResourceSettings", new[] { Serialize(resource) }, CimType.StringArray)).ConfigureAwait(false);
        // Only the first resulting setting is used, matching the single resource sent; it is read
        // again to get the full instance.
        var added = ((CimInstance[])result.OutParameters["ResultingResourceSettings"].Value).First();
        return c.Session.GetInstance(Namespace, added);
    }

    /// <summary>
    /// Invokes a method and, when it starts a job, waits for the job; a failure throws with the
    /// provider's error.
    /// </summary>
    private static async Task<CimMethodResult> InvokeAsync(Connection c, CimInstance target, string method, params CimMethodParameter[] parameters)
    {
        // The job events are watched before the call, so a job that ends at once is not missed.
        var monitor = c.Monitor;
        var collection = new CimMethodParametersCollection();
        foreach (var parameter in parameters)
        {
            collection.Add(parameter);
        }

        var result = c.Session.InvokeMethod(Namespace, target, method, collection);
        // 0 means the method finished synchronously and JobStarted means a job is running; any
        // other value throws with the raw code.
        var code = Convert.ToUInt32(result.ReturnValue.Value);
        if (code == JobStarted)
        {
            // The job reference is read again and wrapped as a CIMConcreteJob so the monitor can
            // follow it.
            var started = c.Session.GetInstance(Namespace, (CimInstance)result.OutParameters["Job"].Value);
            var job = await monitor.AwaitableFor((CIMConcreteJob)c.Scope.Mapper.Create(c.Scope, started)).WaitForCompletionOrFailureAsync().ConfigureAwait(false);
            if (job.JobState != JobCompleted)
            {
                // The message carries the job's ErrorDescription, empty when the property is
                // absent.
                throw new DockerException($"Hyper-V {method} failed: {job.InnerCimInstance.CimInstanceProperties["ErrorDescription"]?.Value}");
            }
        }
        else if (code != 0)
        {
            throw new DockerException($"Hyper-V {method} failed with error {code}");
        }

        return result;
    }

    /// <summary>
    /// Takes the first instance of the service class; First throws when the provider exposes none.
    /// </summary>
    private static CimInstance Service(Connection c, string className) => c.Session.EnumerateInstances(Namespace, className).First();

    /// <summary>
    /// Follows Msvm_SettingsDefineState from the VM to its settings; First throws when there is
    /// none.
    /// </summary>
    private static CimInstance Settings(Connection c, CimInstance vm) =>
        c.Session.EnumerateAssociatedInstances(Namespace, vm, "Msvm_SettingsDefineState", "Msvm_VirtualSystemSettingData", null, null).First();

    /// <summary>
    /// Lazy enumeration of the settings' components of one class; each enumeration queries the
    /// provider again.
    /// </summary>
    private static IEnumerable<CimInstance> Components(Connection c, CimInstance settings, string className) =>
        c.Session.EnumerateAssociatedInstances(Namespace, settings, "Msvm_VirtualSystemSettingDataComponent", className, null, null);

    /// <summary>
    /// The default settings of a resource type, read from its primordial pool's capabilities.
    /// </summary>
    private static CimInstance Defaults(Connection c, string resourceSubType)
    {
        // The chain runs from the primordial pool of the subtype to its allocation capabilities,
        // then to the SettingsDefineCapabilities row with ValueRole 0, whose PartComponent is the
        // template instance.
        var pool = c.Session.QueryInstances(Namespace, "WQL", $"SELECT * FROM Msvm_ResourcePool WHERE ResourceSubType = '{resourceSubType}' AND Primordial = TRUE").First();
        var capabilities = c.Session.EnumerateAssociatedInstances(Namespace, pool, "Msvm_ElementCapabilities", "Msvm_AllocationCapabilities", null, null).First();
        var defaults = c.Session.EnumerateReferencingInstances(Namespace, capabilities, "Msvm_SettingsDefineCapabilities", null)
            .First(r => Convert.ToUInt16(r.CimInstanceProperties["ValueRole"].Value) == 0);
        // Callers edit this instance locally and pass it serialized to AddAsync.
        return c.Session.GetInstance(Namespace, (CimInstance)defaults.CimInstanceProperties["PartComponent"].Value);
    }

    /// <summary>
    /// An empty local instance of the class, with no WMI object behind it until a method receives
    /// it serialized.
    /// </summary>
    private static CimInstance New(Connection c, string className) => new CimInstance(c.Session.GetClass(Namespace, className));

    /// <summary>The WMI object path, as the provider takes it in a Parent property.</summary>
    private static string PathOf(Connection c, CimInstance instance)
    {
        // InstanceReference adapts the raw instance to IInfrastructureObject, which
        // HyperVObjectKey needs to build the path.
        var reference = new InstanceReference();
        reference.Connect(c.Scope, instance);
        return new HyperVObjectKey(reference).ToString();
    }

    /// <summary>
    /// Used here only with string and string[], so a missing property gives null.
    /// </summary>
    private static T Get<T>(CimInstance instance, string name) => (T)instance.CimInstanceProperties[name]?.Value;

    /// <summary>
    /// A missing property throws NullReferenceException, since the indexer then gives null.
    /// </summary>
    private static void Set(CimInstance instance, string name, object value) => instance.CimInstanceProperties[name].Value = value;

    /// <summary>The embedded-instance text the provider's methods take.</summary>
    private static string Serialize(CimInstance instance) =>
        Encoding.Unicode.GetString(CimSerializer.Create().Serialize(instance, InstanceSerializationOptions.None));

    /// <summary>
    /// Every parameter is marked as input.
    /// </summary>
    private static CimMethodParameter Parameter(string name, object value, CimType type) => CimMethodParameter.Create(name, value, type, CimFlags.In);

    /// <summary>Any instance of the scope, for the classes that have no wrapper of their own.</summary>
    private sealed class InstanceReference : IInfrastructureObject
    {
        public IInfrastructureObjectScope InfrastuctureObjectScope { get; private set; }

        public CimInstance InnerCimInstance { get; private set; }

        /// <summary>
        /// Until Connect is called, both properties stay null.
        /// </summary>
        public void Connect(IInfrastructureObjectScope scope, CimInstance instance)
        {
            InfrastuctureObjectScope = scope;
            InnerCimInstance = instance;
        }
    }

    /// <summary>
    /// Owns one scope and, once first used, one task monitor; Dispose releases the monitor before
    /// the scope it was built on.
    /// </summary>
    private sealed class Connection : IDisposable
    {
        private HyperVTaskMonitor _monitor;

        public Connection(IInfrastructureObjectScopeProvider scopeProvider)
        {
            Scope = scopeProvider.CreateRootVirtualizationV2();
        }

        public IInfrastructureObjectScope Scope { get; }

        /// <summary>Watches the jobs from its first use on.</summary>
        public HyperVTaskMonitor Monitor => _monitor ??= new HyperVTaskMonitor(Scope);

        public CimSession Session => Scope.CimSession;

        public void Dispose()
        {
            _monitor?.Dispose();
            Scope.Dispose();
        }
    }
}
