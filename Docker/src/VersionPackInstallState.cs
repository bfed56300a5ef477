using Docker.Core.VersionPacks;

namespace Docker
{
    public enum VersionPackInstallStatus
    {
        Compatible,
        TooRecentFormatVersion,
        OlderRevision
    }

    /// <summary>
    /// Tells whether this build can run a version pack, from the format version of its manifest.
    /// </summary>
    public static class VersionPackInstallState
    {
        /// <summary>
        /// The manifest format this build reads; a manifest without one reads as 0.
        /// </summary>
        public const int SupportedFormatVersion = 1;

        public static VersionPackInstallStatus CompareManifest(VersionPackManifest manifest)
        {
            if (manifest.FormatVersion > SupportedFormatVersion)
            {
                return VersionPackInstallStatus.TooRecentFormatVersion;
            }

            return manifest.FormatVersion < SupportedFormatVersion ? VersionPackInstallStatus.OlderRevision : VersionPackInstallStatus.Compatible;
        }
    }
}
