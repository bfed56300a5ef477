using Docker.Core.Di;

namespace Docker.Core
{
    [ImplementedBy(typeof(Version))]
    public interface IVersion
    {
        /// <summary>Major version (1st digit in A.B.C.D).</summary>
        int Major { get; }

        /// <summary>Minor version (2nd digit in A.B.C.D).</summary>
        int Minor { get; }

        /// <summary>Patch version (3rd digit in A.B.C.D).</summary>
        int Patch { get; }

        /// <summary>Build number, the revision (4th digit in A.B.C.D); 0 for a local build.</summary>
        int BuildNumber { get; }

        /// <summary>Marketing product version, for display only.</summary>
        string Informational { get; }

        OsVersion OsVersion { get; }

        bool IsLocalBuild();
    }
}
