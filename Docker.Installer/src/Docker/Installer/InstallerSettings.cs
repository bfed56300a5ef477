/*
 * Plain settings containers for the installer. GlobalOverrides covers install location, versioning
 * and mode. UISettings covers prompts, backend, proxy and data-root choices, and InstallSettings
 * covers packages and custom key/value settings. Only UISettings has logic, in ToFlags.
 * InstallActions reads PreparedInstall, FromVersion, RegistryKey, MSStoreInstall and BackendMode
 * when building the manifest.
 */
using System.Collections.Generic;

namespace Docker.Installer
{
    public class GlobalOverrides
    {
        public bool UseDevExistingInstallation { get; set; }

        public bool DisableVersionCheck { get; set; }

        public bool DevBuild { get; set; }

        public string InstallationDir { get; set; }

        public string PrepareDir { get; set; }

        /// <summary>
        /// When true, InstallActions ignores FromVersion and passes an empty from-version to the
        /// manifest.
        /// </summary>
        public bool PreparedInstall { get; set; }

        /// <summary>
        /// Null or empty selects the default registry key "Docker Desktop".
        /// </summary>
        public string RegistryKey { get; set; }

        public string FromVersion { get; set; }

        public bool KeepDataOnUninstall { get; set; }

        /// <summary>
        /// For per-user installs, true skips the Virtual Machine Platform prerequisite.
        /// </summary>
        public bool MSStoreInstall { get; set; }

        public bool User { get; set; }

        public bool MigrateFromAdmin { get; set; }

        public bool KeepPreparedPackage { get; set; }

        public string MigrationUserSid { get; set; }
    }

    public class UISettings
    {
        public bool Quiet { get; set; }

        public bool AutoConfirm { get; set; }

        public bool Unattended { get; set; }

        public bool AcceptLicense { get; set; }

        public bool NoWindowsContainers { get; set; }

        public bool AlwaysRunService { get; set; }

        public bool AutoCloseAndStartDocker { get; set; }

        public bool NoDesktopShortcut { get; set; }

        /// <summary>
        /// Compared with each feature step's linked mode ("wsl-2", "hyper-v" or "docker-vmm"). Null
        /// or empty leaves every feature step at its default.
        /// </summary>
        public string BackendMode { get; set; }

        public string AllowedOrg { get; set; }

        public string AdminSettings { get; set; }

        public string ProxyHttpMode { get; set; }

        public string OverrideProxyHttp { get; set; }

        public string OverrideProxyHttps { get; set; }

        public string OverrideProxyExclude { get; set; }

        public string OverrideProxyPAC { get; set; }

        public string OverrideProxyEmbeddedPAC { get; set; }

        public string WSLDefaultDataRoot { get; set; }

        public string HyperVDefaultDataRoot { get; set; }

        public string WindowsContainersDefaultDataRoot { get; set; }

        public bool AutoUpdate { get; set; }

        public bool ProxyEnableKerberosNTLM { get; set; }

        public string ErrorFile { get; set; }

        /// <summary>
        /// Adds a leading space before each flag. With both flags set the result is " -Unattended
        /// -AcceptLicense", and with neither it is "".
        /// </summary>
        public string ToFlags()
        {
            string flags = "";
            if (Unattended) { flags += " -Unattended"; }
            if (AcceptLicense) { flags += " -AcceptLicense"; }
            return flags;
        }
    }

    public class InstallSettings
    {
        public string Package { get; set; }

        public string VMPackage { get; set; }

        /// <summary>
        /// Getter-only and created with the object, so it is never null and callers add entries
        /// rather than replace the dictionary.
        /// </summary>
        public Dictionary<string, string> CustomSettings { get; } = new Dictionary<string, string>();
    }
}
