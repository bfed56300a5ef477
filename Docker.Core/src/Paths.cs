using System;
using System.IO;

namespace Docker.Core
{
    /// <summary>
    /// Standard locations of the app: %APPDATA%\Docker for the user's settings, %LOCALAPPDATA%\Docker
    /// for logs and disks, %ProgramData%\DockerDesktop for machine-wide files, and the resources
    /// folder beside the program for the bundled binaries.
    /// </summary>
    public static class Paths
    {
        public static string InstallationPath => AppDomain.CurrentDomain.BaseDirectory;

        public static string ResourcesPath => FullPath(InstallationPath, "resources");

        public static string InResourcesDir(string path) => FullPath(ResourcesPath, path);

        public static string UserProfile => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        public static string LocalRoamingApplicationData =>
            EnsureDirectoryIsCreated(FullPath(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Docker"));

        public static string LocalApplicationData =>
            EnsureDirectoryIsCreated(FullPath(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Docker"));

        public static string CommonApplicationData =>
            FullPath(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DockerDesktop");

        public static string DefaultWindowsDaemonDataRoot =>
            FullPath(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Docker");

        public static string SettingsJson => FullPath(LocalRoamingApplicationData, "settings.json");
        public static string TrackId => FullPath(LocalRoamingApplicationData, ".trackid");
        public static string UserLicenseFilePath => FullPath(LocalRoamingApplicationData, "license.json");
        public static string AdminLicenseFilePath => FullPath(CommonApplicationData, "license.json");
        public static string DesktopConfigFile => FullPath(CommonApplicationData, "admin-settings.json");
        public static string UpdateJson => FullPath(LocalApplicationData, "update.json");
        public static string LogFilename => FullPath(LocalApplicationData, "log.txt");
        public static string InstallLogFilename => FullPath(LocalApplicationData, "install-log.txt");
        public static string HostInternalIpAddressFile => FullPath(CommonApplicationData, "host-internal-ip");
        public static string ServiceNamedPipe => FullPath(LocalApplicationData, "service.pipe");

        public static string LinuxDaemonConfigFile => FullPath(LocalRoamingApplicationData, "daemon.json");
        public static string WindowsDaemonConfigFile => FullPath(LocalRoamingApplicationData, "windows-daemon.json");
        public static string WindowsServiceDaemonConfigFile => FullPath(DefaultWindowsDaemonDataRoot, "config", "daemon.json");
        public static string LastStartLinuxDaemonConfigFile => FullPath(LocalApplicationData, "last-start-daemon.json");
        public static string LastStartWindowsDaemonConfigFile => FullPath(LocalApplicationData, "last-start-windows-daemon.json");
        public static string LinuxDaemonOptionsFile => InResourcesDir("linux-daemon-options.json");
        public static string WindowsDaemonOptionsFile => InResourcesDir("windows-daemon-options.json");
        public static string WindowsDaemonCertsFolder => FullPath(DefaultWindowsDaemonDataRoot, "certs.d");
        public static string LinuxKitCaCertificatesFile => FullPath(LocalApplicationData, "ca-certificates.crt");

        public static string DockerClientConfigFile => FullPath(UserProfile, ".docker", "config.json");
        public static string DockerScanConfigFile => FullPath(UserProfile, ".docker", "scan", "config.json");
        public static string UserCliPluginsFolder => FullPath(UserProfile, ".docker", "cli-plugins");
        public static string UserCliPluginsTmpFolder => FullPath(UserProfile, ".docker", "cli-plugins-tmp");

        public static string BinSymlinkFolder => FullPath(CommonApplicationData, "bin");
        public static string DefaultVmDataFolder => FullPath(CommonApplicationData, "vm-data");
        public static string DefaultContainerdFolder => FullPath(DefaultWindowsDaemonDataRoot, "containerd");
        public static string DefaultBuildkitdFolder => FullPath(DefaultWindowsDaemonDataRoot, "buildkitd");
        public static string LCOWImagesFolder => FullPath(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Linux Containers");
        public static string DefaultWslDistroDir => FullPath(LocalApplicationData, "wsl");

        public static string DockerAdminExe => InResourcesDir("com.docker.admin.exe");
        public static string DockerDiagnoseExe => InResourcesDir("com.docker.diagnose.exe");
        public static string LicenseCheckerExecutablePath => InResourcesDir("com.docker.license.exe");
        public static string WslDistroProxy => InResourcesDir("wsl-distro-proxy.exe");
        public static string DockerCredentialDesktop => InResourcesDir(Path.Combine("bin", "docker-credential-desktop.exe"));
        public static string CredentialManager => InResourcesDir(Path.Combine("bin", "docker-credential-wincred.exe"));
        public static string SnykExe => InResourcesDir(Path.Combine("bin", "snyk.exe"));
        public static string WslBootstrappingDistroPath => InResourcesDir(Path.Combine("wsl", "docker-for-wsl.tar"));
        public static string WslDataDistroPath => InResourcesDir(Path.Combine("wsl", "docker-wsl-data.tar"));
        public static string WslBaseLinuxkitIso => InResourcesDir(Path.Combine("wsl", "docker-for-wsl.iso"));
        public static string WslCommunityCLIIso => InResourcesDir(Path.Combine("wsl", "docker-wsl-cli.iso"));

        /// <summary>
        /// wsl.exe of the system folder; where the OS has no such folder the bare name is searched on PATH.
        /// </summary>
        public static string WslExe => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "wsl.exe");

        public static string VersionPackFolder(string versionPack) => FullPath(CommonApplicationData, "version-packs", versionPack);
        public static string VersionPackTar(string versionPack) => FullPath(VersionPackFolder(versionPack), "docker.tar");
        public static string VersionPackWSLCliIso(string versionPack) => FullPath(VersionPackFolder(versionPack), "docker-wsl-cli.iso");
        public static string VersionPackDataRoot(string versionPack) => FullPath(DefaultWindowsDaemonDataRoot, "version-packs", versionPack);

        public static string FullPath(params string[] paths)
        {
            return Path.GetFullPath(Path.Combine(paths));
        }

        public static string EnsureDirectoryIsCreated(string path)
        {
            Directory.CreateDirectory(path);
            return path;
        }

        public static string EnsureParentDirectoryIsCreated(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            return path;
        }
    }
}
