using Docker.Core;

namespace Docker.Installer
{
    /// <summary>
    /// Builds the plan of a machine-wide installation: the one this installer brings, or the one
    /// of the installed version, as recorded in the registry.
    /// </summary>
    internal class AdminManifestBuilder : IManifestBuilder
    {
        private readonly IVersion _version;

        public AdminManifestBuilder(IVersion version)
        {
            _version = version;
        }

        public Manifest Build(InstallerSettings settings) =>
            InstallActions.Build(settings, _version.BuildNumber.ToString(), _version.Informational, perUser: false);

        public Manifest BuildForInstalled(InstallerSettings settings, ExistingInstallation installed) =>
            InstallActions.Build(settings, installed.BuildNumber, installed.Version, perUser: false);
    }

    /// <summary>
    /// Same as AdminManifestBuilder, for an installation of the current user only.
    /// </summary>
    internal class PerUserManifestBuilder : IManifestBuilder
    {
        private readonly IVersion _version;

        public PerUserManifestBuilder(IVersion version)
        {
            _version = version;
        }

        public Manifest Build(InstallerSettings settings) =>
            InstallActions.Build(settings, _version.BuildNumber.ToString(), _version.Informational, perUser: true);

        public Manifest BuildForInstalled(InstallerSettings settings, ExistingInstallation installed) =>
            InstallActions.Build(settings, installed.BuildNumber, installed.Version, perUser: true);
    }
}
