/*
 * Captures a snapshot of the running Windows installation and evaluates version predicates against
 * it. Get reads the build number, update build revision, installation type and edition from the
 * CurrentVersion registry key, and adds a text listing of optional features taken from WMI.
 * ParsePredicate turns an expression into a function over such a snapshot, which
 * OsVersionPreRequisite applies to the result of Get.
 */
using Microsoft.Win32;
using System;
using System.Management;
using System.Text;

namespace Docker.Core.UpdateDownloader
{
    public struct WindowsOSVersion
    {
        public int BuildNumber { get; set; }
        public int UBR { get; set; }
        public WindowsInstallationType InstallationType { get; set; }
        public string EditionID { get; set; }
        public string Features { get; set; }

        private bool CanRunWSL2Normal => BuildNumber >= WindowsOsInfo.WSL2MinBuildNumber;

        /// <summary>
        /// The backport path lets a build below the normal minimum qualify, but only when it also
        /// meets the backport build floor and its update build revision reaches the backport
        /// minimum.
        /// </summary>
        private bool CanRunWSL2BackPort => BuildNumber >= WindowsOsInfo.WSL2BackportMinBuildNumber && UBR >= WindowsOsInfo.WSL2BackportMinUBR;

        public bool CanRunWSL2 => CanRunWSL2Normal || CanRunWSL2BackPort;

        public static WindowsOSVersion Get()
        {
            using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                // A missing value falls back to "0" and an unparseable one leaves TryParse at 0,
                // so BuildNumber is 0 in both cases.
                int.TryParse((string)registryKey.GetValue("CurrentBuildNumber", "0"), out var buildNum);
                var installationType = WindowsInstallationType.Unknown;
                if (!Enum.TryParse((string)registryKey.GetValue("InstallationType", "Unknown"), out installationType))
                    installationType = WindowsInstallationType.Unknown;
                var ubr = (int)registryKey.GetValue("UBR", 0);

                return new WindowsOSVersion()
                {
                    BuildNumber = buildNum,
                    EditionID = (string)registryKey.GetValue("EditionID", String.Empty),
                    InstallationType = installationType,
                    Features = GetWindowsFeatures(),
                    UBR = ubr,
                };

            }
        }

        /// <summary>
        /// Each feature adds a name line, a state line ("Enabled" only when InstallState reads "1")
        /// and a blank line; any failure while querying WMI returns no text instead of throwing.
        /// </summary>
        private static string GetWindowsFeatures()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                ManagementClass managementClass = new ManagementClass("Win32_OptionalFeature");
                ManagementObjectCollection instances = managementClass.GetInstances();
                foreach (ManagementObject item in instances)
                {
                    sb.AppendLine(string.Format("Feature Name : {0}", item.Properties["Name"].Value));
                    sb.AppendLine("State : " + ((item.Properties["InstallState"].Value.ToString() == "1") ? "Enabled" : "Disabled"));
                    sb.AppendLine();
                }
                return sb.ToString();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// The predicate object is built here, so failures during construction reach the caller,
        /// where OsVersionPreRequisite treats them the same as matching failures.
        /// </summary>
        public static Func<WindowsOSVersion, bool> ParsePredicate(string predicate) =>
            new WindowsOSVersionPredicate(predicate).Match;
    }
}
