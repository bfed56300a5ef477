namespace Docker.Core.VersionPacks
{
    /// <summary>The manifest.json at the root of a version pack.</summary>
    public class VersionPackManifest
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public int FormatVersion { get; set; }
    }

    /// <summary>What installing a version pack archive did.</summary>
    public class VersionPackInstallResult
    {
        public VersionPackManifest Manifest { get; set; }
        /// <summary>True when a pack of the same name was there before and got replaced.</summary>
        public bool Replaced { get; set; }
    }
}
