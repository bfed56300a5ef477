/*
 * Reports which requested Windows optional features cannot be found or are not fully enabled.
 * GetFeatureReport logs the requested names, then GetFeatureInfoMaps enumerates every optional
 * feature instance once through a CIM root scope. Each requested feature is paired with the
 * installed features whose names match its Name as a wildcard pattern. A feature with no match is
 * listed as not available, and one with any match whose install state is not 1 is listed as not
 * enabled.
 */
namespace Docker.Core.Features;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;

using Docker.Core.BackendAPI;
using Docker.Core.Di;
using Docker.Core.Logging;

using Microsoft.Win32;

using SimCim.Core;
using SimCim.Root.V2;

[Di.ImplementedBy(typeof(Installer))]
public interface IInstaller
{
    /// <summary>Checks if all features are installed</summary>
    FeatureCheckResult GetFeatureReport(WindowsFeature[] windowsFeatures);
}

/// <summary>
///     Implementation of the install backend
/// </summary>
public class Installer : IInstaller
{
    private readonly IInfrastructureObjectScopeProvider _infrastructureObjectScopeProvider;
    private readonly ILogger _logger = new Logger(typeof(Installer));

    /// <summary>Constructs an instance</summary>
    public Installer(IInfrastructureObjectScopeProvider infrastructureObjectScopeProvider)
    {
        _infrastructureObjectScopeProvider = infrastructureObjectScopeProvider;
    }

    /// <inheritdoc />
    public FeatureCheckResult GetFeatureReport(WindowsFeature[] windowsFeatures)
    {
        _logger.Info("Checking for features: " + string.Join(", ", windowsFeatures.Select(f => f.Name)));
        var maps = GetFeatureInfoMaps(windowsFeatures);
        // The map sequence is lazy and is enumerated twice by the ToList calls below, building new
        // maps and rerunning the wildcard matches each time.
        var notAvailable = maps.Where(f => !f.IsAvailable).Select(f => f.WindowsFeature);
        // All over an empty match is true, so a feature with no match appears only in
        // NotAvailable, never in NotEnabled.
        var notEnabled = maps.Where(f => !f.IsEnabled).Select(f => f.WindowsFeature);

        return new FeatureCheckResult
        {
            NotAvailable = notAvailable.ToList(),
            NotEnabled = notEnabled.ToList()
        };
    }

    private IEnumerable<FeatureInfoMap> GetFeatureInfoMaps(WindowsFeature[] features)
    {
        // The instances are copied into a list before the scope is disposed on return, so the lazy
        // queries evaluated later read only that list.
        using var scope = this._infrastructureObjectScopeProvider.CreateRootCimV2();
        var allFeatures = scope.EnumerateInstances<Win32OptionalFeature>().Select(m => new FeatureInfo(m)).ToList();
        // Example: a Name such as "Microsoft-Hyper-V*" matches every feature starting with that
        // prefix, and all of them must be enabled for the feature to count as enabled.
        return features.Select(f => new FeatureInfoMap(f, allFeatures.Where(a => new WildcardPattern(f.Name).IsMatch(a.Name))));
    }

    internal class FeatureInfoMap
    {
        internal FeatureInfoMap(WindowsFeature windowsFeature, IEnumerable<FeatureInfo> info)
        {
            this.WindowsFeature = windowsFeature;
            this.Info = info;
        }

        internal WindowsFeature WindowsFeature { get; }

        internal IEnumerable<FeatureInfo> Info { get; }

        internal bool IsAvailable => this.Info.Any();

        internal bool IsEnabled => this.Info.All(i => i.Enabled);
    }

    internal class FeatureInfo
    {
        internal FeatureInfo(Win32OptionalFeature windowsFeature)
        {
            this.Name = windowsFeature.Name;
            // Only install state 1 counts as enabled; every other value is treated as not enabled.
            this.Enabled = windowsFeature.InstallState == 1;
        }

        internal string Name { get; }

        internal bool Enabled { get; }
    }
}

/// <summary>Representation of a Windows Feature</summary>
[Serializable]
public class WindowsFeature
{
    public static readonly WindowsFeature HyperV = new("Microsoft-Hyper-V", "Hyper-V");
    public static readonly WindowsFeature Containers = new("Containers", "Containers");
    public static readonly WindowsFeature VirtualMachinePlatform = new("VirtualMachinePlatform", "Virtual Machine Platform");
    public static readonly WindowsFeature WSL = new("Microsoft-Windows-Subsystem-Linux", "Windows Subsystem for Linux");

    /// <summary>Constructs an instance</summary>
    public WindowsFeature(string name, string description)
    {
        this.Name = name;
        this.Description = description;
    }

    /// <summary>Name of the feature</summary>
    public string Name { get; set; }

    /// <summary>Description of the feature</summary>
    public string Description { get; set; }

    /// <summary>
    /// Identity is the Name alone, compared ordinally; two instances with the same name and
    /// different descriptions are equal.
    /// </summary>
    private bool Equals(WindowsFeature other)
    {
        return string.Equals(this.Name, other.Name);
    }

    /// <inheritdoc />
    public override bool Equals(object obj)
    {
        if (obj is null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        // Requires the exact same runtime type, so a subclass instance never equals a plain
        // WindowsFeature.
        if (obj.GetType() != this.GetType())
        {
            return false;
        }

        return this.Equals((WindowsFeature)obj);
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // Hashes the Name only, consistent with Equals; a null Name makes this throw.
        return this.Name.GetHashCode();
    }

    /// <inheritdoc />
    public override string ToString()
    {
        return this.Name + " (" + this.Description + ")";
    }
}
