/*
 * Request and result bodies that go to and from the service's HTTP API, plus a version model the
 * API returns, serialized to JSON with Newtonsoft.
 */
using System.Collections.Generic;
using Docker.Core.Features;
using Newtonsoft.Json;

namespace Docker.Core.BackendAPI
{
    // Bodies of the service's HTTP API, shared by the clients and the service's controllers.

    public class FeatureCheckResult
    {
        /// <summary>
        /// Features the machine cannot provide at all.
        /// </summary>
        public List<WindowsFeature> NotAvailable { get; set; }
        /// <summary>
        /// Features that exist but are switched off.
        /// </summary>
        public List<WindowsFeature> NotEnabled { get; set; }
    }

    public class WindowsContainerStartRequest
    {
        public Settings Settings { get; set; }
        /// <summary>
        /// The daemon configuration as raw JSON text, passed through unparsed.
        /// </summary>
        public string DaemonJSON { get; set; }
        public string UserCertsDirectory { get; set; }
    }

    public class CreateVMRequest
    {
        public Settings Settings { get; set; }
    }

    public class DestroyVMRequest
    {
        public Settings Settings { get; set; }
        /// <summary>
        /// When true, the VM is removed but its virtual disk is left in place.
        /// </summary>
        public bool KeepDisk { get; set; }
    }

    public class MoveDataFolderRequest
    {
        public string OldDir { get; set; }
        public string NewDir { get; set; }
    }

    public class EnableVersionPackModel
    {
        public Settings Settings { get; set; }
        public string Version { get; set; }
    }

    public class UseCloudCliRequest
    {
        public bool Enable { get; set; }
    }

    /// <summary>
    /// The service's version as its API reports it.
    /// </summary>
    public class VersionModel : IVersion
    {
        public int Major { get; set; }
        public int Minor { get; set; }
        public int Patch { get; set; }
        public int BuildNumber { get; set; }
        public string Informational { get; set; }

        /// <summary>
        /// Always null here, and excluded from JSON so it never goes over the wire.
        /// </summary>
        [JsonIgnore]
        public OsVersion OsVersion => null;

        /// <summary>
        /// A build number of 0 is what marks a local build.
        /// </summary>
        public bool IsLocalBuild() => BuildNumber == 0;

        /// <summary>
        /// Copies the five numeric and informational fields; the source's OsVersion is not carried
        /// over.
        /// </summary>
        public static VersionModel FromVersion(IVersion version) => new VersionModel
        {
            Major = version.Major,
            Minor = version.Minor,
            Patch = version.Patch,
            BuildNumber = version.BuildNumber,
            Informational = version.Informational
        };

        /// <summary>
        /// An Informational of "beta" with BuildNumber 57 gives "beta (57)".
        /// </summary>
        public override string ToString() => $"{Informational} ({BuildNumber})";
    }
}
