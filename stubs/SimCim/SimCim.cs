// Host stand-in for the SimCim WMI wrapper library, written from the callers. This machine has no
// WMI: enumerations find no instances, and what needs a CIM session throws NotSupportedException.
// The wrapper classes hold only the properties the callers read, taken from their CIM instance.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;

namespace SimCim.Core
{
    public interface IInfrastructureObject
    {
        IInfrastructureObjectScope InfrastuctureObjectScope { get; }

        CimInstance InnerCimInstance { get; }

        void Connect(IInfrastructureObjectScope scope, CimInstance instance);
    }

    public interface IInfrastructureObjectMapper
    {
        /// <summary>Wraps a CIM instance in the class made for its CIM class, or its nearest ancestor.</summary>
        IInfrastructureObject Create(IInfrastructureObjectScope scope, CimInstance instance);
    }

    public interface IInfrastructureObjectScope : IDisposable
    {
        IInfrastructureObjectMapper Mapper { get; }

        CimSession CimSession { get; }

        IEnumerable<T> EnumerateInstances<T>() where T : IInfrastructureObject, new();

        IObservable<BookmarkedEvent<T>> SubscribeToEvents<T>(double? withinSeconds, string condition, CimOperationOptions options) where T : IInfrastructureObject, new();
    }

    public class BookmarkedEvent<T>
    {
        public BookmarkedEvent(T @event)
        {
            Event = @event;
        }

        public T Event { get; }
    }

    /// <summary>The result of a CIM method call; the callers name the type and read none of it.</summary>
    public class CimMethodResult
    {
    }

    /// <summary>The scope of one WMI namespace, as its mapper gives it. No WMI is reachable here.</summary>
    public class SimCimScope : IInfrastructureObjectScope
    {
        public SimCimScope(IInfrastructureObjectMapper mapper)
        {
            Mapper = mapper;
        }

        public IInfrastructureObjectMapper Mapper { get; }

        public CimSession CimSession => throw NoWmi();

        /// <summary>A host without WMI holds no instances.</summary>
        public IEnumerable<T> EnumerateInstances<T>() where T : IInfrastructureObject, new()
        {
            return Enumerable.Empty<T>();
        }

        public IObservable<BookmarkedEvent<T>> SubscribeToEvents<T>(double? withinSeconds, string condition, CimOperationOptions options) where T : IInfrastructureObject, new()
        {
            throw NoWmi();
        }

        public void Dispose()
        {
        }

        private static NotSupportedException NoWmi()
        {
            return new NotSupportedException("WMI is not available on this host: no CIM session can be opened");
        }
    }

    /// <summary>Base of the wrapper classes: a CIM instance and the scope it was read in.</summary>
    public abstract class InfrastructureObject : IInfrastructureObject
    {
        public IInfrastructureObjectScope InfrastuctureObjectScope { get; private set; }

        public CimInstance InnerCimInstance { get; private set; }

        public void Connect(IInfrastructureObjectScope scope, CimInstance instance)
        {
            InfrastuctureObjectScope = scope;
            InnerCimInstance = instance;
        }

        protected T GetProperty<T>(string name)
        {
            var value = InnerCimInstance.CimInstanceProperties[name]?.Value;
            return value == null ? default(T) : (T)value;
        }
    }

    /// <summary>Maps CIM class names to wrapper classes, following the superclasses of unknown ones.</summary>
    public abstract class InfrastructureObjectMapperBase : IInfrastructureObjectMapper
    {
        private readonly Dictionary<string, Func<IInfrastructureObject>> _classes;

        protected InfrastructureObjectMapperBase(Dictionary<string, Func<IInfrastructureObject>> classes)
        {
            _classes = new Dictionary<string, Func<IInfrastructureObject>>(classes, StringComparer.OrdinalIgnoreCase);
        }

        public IInfrastructureObject Create(IInfrastructureObjectScope scope, CimInstance instance)
        {
            var className = instance.CimSystemProperties.ClassName;
            for (var cimClass = instance.CimClass; !_classes.ContainsKey(className) && cimClass?.CimSuperClass != null; cimClass = cimClass.CimSuperClass)
            {
                className = cimClass.CimSuperClass.CimSystemProperties.ClassName;
            }
            if (!_classes.TryGetValue(className, out var create))
            {
                throw new NotSupportedException("No class maps the CIM class " + instance.CimSystemProperties.ClassName);
            }
            var result = create();
            result.Connect(scope, instance);
            return result;
        }
    }
}

namespace SimCim.Root.V2
{
    using SimCim.Core;

    public class InfrastructureObjectMapper : InfrastructureObjectMapperBase
    {
        public InfrastructureObjectMapper()
            : base(new Dictionary<string, Func<IInfrastructureObject>>
            {
                ["Win32_OptionalFeature"] = () => new Win32OptionalFeature(),
                ["Win32_NetworkAdapterConfiguration"] = () => new Win32NetworkAdapterConfiguration(),
            })
        {
        }
    }

    public class Win32OptionalFeature : InfrastructureObject
    {
        public string Name => GetProperty<string>("Name");

        /// <summary>1 enabled, 2 disabled, 3 absent, 4 unknown.</summary>
        public uint? InstallState => GetProperty<uint?>("InstallState");
    }

    public class Win32NetworkAdapterConfiguration : InfrastructureObject
    {
        public string[] IPAddress => GetProperty<string[]>("IPAddress");

        public string[] DefaultIPGateway => GetProperty<string[]>("DefaultIPGateway");

        public uint? IPConnectionMetric => GetProperty<uint?>("IPConnectionMetric");
    }
}

namespace SimCim.Root.Virtualization.V2
{
    using SimCim.Core;

    public class InfrastructureObjectMapper : InfrastructureObjectMapperBase
    {
        public InfrastructureObjectMapper()
            : base(new Dictionary<string, Func<IInfrastructureObject>>
            {
                ["CIM_ConcreteJob"] = () => new CIMConcreteJob(),
                ["__InstanceModificationEvent"] = () => new InstanceModificationEvent(),
                ["Msvm_VirtualHardDiskSettingData"] = () => new MsvmVirtualHardDiskSettingData(),
            })
        {
        }
    }

    public class CIMConcreteJob : InfrastructureObject
    {
        public string InstanceID => GetProperty<string>("InstanceID");

        /// <summary>7 and above: the job has ended (completed, terminated, killed, exception).</summary>
        public ushort? JobState => GetProperty<ushort?>("JobState");
    }

    public class InstanceModificationEvent : InfrastructureObject
    {
        public CimInstance TargetInstance => GetProperty<CimInstance>("TargetInstance");
    }

    public class MsvmVirtualHardDiskSettingData : InfrastructureObject
    {
        public ulong? MaxInternalSize => GetProperty<ulong?>("MaxInternalSize");
    }
}

namespace SimCim.Root.Virtualization.V2.Operations
{
    /// <summary>The callers import this namespace of method calls but call none of them yet.</summary>
    public static class VirtualizationOperations
    {
    }
}

namespace SimCim.Root.StandardCimV2
{
    using SimCim.Core;

    /// <summary>The callers use no class of this namespace beyond its scope.</summary>
    public class InfrastructureObjectMapper : InfrastructureObjectMapperBase
    {
        public InfrastructureObjectMapper()
            : base(new Dictionary<string, Func<IInfrastructureObject>>())
        {
        }
    }
}

namespace SimCim.Root.StandardCimV2.Operations
{
    /// <summary>The callers import this namespace of method calls but call none of them yet.</summary>
    public static class StandardCimOperations
    {
    }
}
