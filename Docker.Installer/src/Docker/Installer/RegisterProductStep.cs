using System.IO;
using Microsoft.Win32;

namespace Docker.Installer
{
    /// <summary>
    /// Writes and removes the product's entry in Apps and Features; ExistingInstallation reads the
    /// same values back.
    /// </summary>
    internal static class RegisterProductStep
    {
        internal const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        internal const string InstallerExe = "Docker Desktop Installer.exe";

        public static void Register(string installPath, Manifest manifest, RegistryKey hive, InstallerSettings settings)
        {
            // The uninstall entry runs the installer shipped in the installation folder; a custom
            // key is passed on so that the uninstall finds this entry again.
            var uninstall = "\"" + Path.Combine(installPath, InstallerExe) + "\" uninstall";
            if (!string.IsNullOrEmpty(settings.GlobalOverrides.RegistryKey))
            {
                uninstall += " \"--registry-key=" + settings.GlobalOverrides.RegistryKey + "\"";
            }

            using (var key = hive.CreateSubKey(UninstallKey + "\\" + manifest.RegistryKey))
            {
                key.SetValue("DisplayName", manifest.ProductDisplayName);
                key.SetValue("DisplayVersion", manifest.DisplayVersion ?? "");
                key.SetValue("BuildNumber", manifest.Version ?? "");
                key.SetValue("InstallLocation", installPath);
                key.SetValue("DisplayIcon", Path.Combine(installPath, "Docker Desktop.exe"));
                key.SetValue("UninstallString", uninstall);
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }

        public static void Unregister(Manifest manifest, RegistryKey hive)
        {
            hive.DeleteSubKeyTree(UninstallKey + "\\" + manifest.RegistryKey, false);
        }
    }
}
