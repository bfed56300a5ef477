namespace Docker.Installer
{
    /// <summary>
    /// The kind of package the manifest refers to.
    /// </summary>
    public enum PackageKind
    {
        /// <summary>
        /// Docker Desktop release or feature-build as shipped by Docker.
        /// </summary>
        D4WPackage = 0,
        /// <summary>
        /// A custom IFW that supports the following options: install, uninstall.
        /// </summary>
        PrePackagedExe = 1,
        /// <summary>
        /// Docker Desktop release as shipped via an MSI (the legacy package). 
        /// </summary>
        LegacyMsi = 2
    }
}
