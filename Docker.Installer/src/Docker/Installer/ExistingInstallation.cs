using Microsoft.Win32;

namespace Docker.Installer
{
    /// <summary>
    /// The installation recorded in the uninstall registry key that RegisterProductStep writes:
    /// the machine-wide one (HKLM) first, else the current user's (HKCU).
    /// </summary>
    public class ExistingInstallation
    {
        internal const string DefaultRegistryKey = "Docker Desktop";
        internal const string DevRegistryKey = "Docker Desktop Dev";

        public string BasePath { get; private set; }

        public string BuildNumber { get; private set; }

        public string Version { get; private set; }

        public bool FromLocalMachine { get; private set; }

        /// <summary>True when the record was written by Windows Installer (an MSI package).</summary>
        public bool IsMsi { get; private set; }

        /// <summary>
        /// Reads the key named by --registry-key, else the dev key with --dev, else the default
        /// key. Returns null when nothing is installed.
        /// </summary>
        public static ExistingInstallation FromRegistry(InstallerSettings settings)
        {
            var overrides = settings.GlobalOverrides;
            var key = !string.IsNullOrEmpty(overrides.RegistryKey) ? overrides.RegistryKey
                : overrides.UseDevExistingInstallation ? DevRegistryKey : DefaultRegistryKey;
            return FromRegistry(settings, key);
        }

        public static ExistingInstallation FromRegistry(InstallerSettings settings, string registryKey)
        {
            return Read(Registry.LocalMachine, registryKey, true) ?? Read(Registry.CurrentUser, registryKey, false);
        }

        private static ExistingInstallation Read(RegistryKey hive, string registryKey, bool fromLocalMachine)
        {
            using (var key = hive.OpenSubKey(RegisterProductStep.UninstallKey + "\\" + registryKey))
            {
                if (key == null)
                {
                    return null;
                }
                return new ExistingInstallation
                {
                    BasePath = key.GetValue("InstallLocation") as string,
                    BuildNumber = key.GetValue("BuildNumber") as string,
                    Version = key.GetValue("DisplayVersion") as string,
                    FromLocalMachine = fromLocalMachine,
                    IsMsi = key.GetValue("WindowsInstaller") is int msi && msi == 1,
                };
            }
        }
    }
}
