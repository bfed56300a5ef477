namespace CommunityInstaller.Stubs
{
    /// <summary>
    /// Supplies the app and OS version data sent with every analytics event. A BuildNumber of 0
    /// selects the development write key, and a null Informational is reported as "not installed".
    /// </summary>
    public interface IVersion
    {
        /// <summary>
        /// This is a major version (1st digit in A.B.C, ex 0 in 0.1.1200.0).
        /// </summary>
        int Major { get; }

        /// <summary>
        /// This is a minor version (2nd digit in A.B.C, ex 1 in 0.1.1200.0).
        /// </summary>
        int Minor { get; }

        /// <summary>
        /// This is a patch version (3rd digit in A.B.C, ex 1200 in 0.1.1200.0).
        /// </summary>
        int Build { get; }

        /// <summary>
        /// Build number. Internal number used to distinguish between 2 builds.
        /// It is available as product version revision (4rd digit in A.B.C.D, ex 0 in 0.1.1200.0)
        /// </summary>
        int BuildNumber { get; }

        /// <summary>
        /// Marketing product version, used as a display only.
        /// </summary>
        string Informational { get; }

        /// <summary>
        /// OS data.
        /// </summary>
        OsVersion OsVersion { get; }
    }
}
