using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Docker.Core
{
    public class WindowsOsInfo : IWindowsOsInfo
    {
        /// <summary>
        /// EditionID values treated as Home. An edition missing from this set is never reported as
        /// Home.
        /// </summary>
        private static HashSet<string> _knownHomeEditions = new HashSet<string> { "Home", "HomeN", "HomeEval", "Core", "CoreN", "CoreSingleLanguage", "CoreCountrySpecific" };

        /// <summary>
        /// Get a value in SOFTWARE\Microsoft\Windows NT\CurrentVersion Key of local machine registry if possible.
        /// </summary>
        /// <param name="keyName"></param>
        /// <typeparam name="T"></typeparam>
        /// <returns>Corresponding value in generic format</returns>
        private static T GetInWinNtVersionRegistry<T>(string keyName)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    var value = key?.GetValue(keyName);
                    if (value != null)
                    {
                        return (T)value;
                    }
                }
            }
            catch { }
            return default(T);
        }

        public string Name => GetInWinNtVersionRegistry<string>("ProductName");
        public string Edition => GetInWinNtVersionRegistry<string>("EditionID");
        public string ReleaseId => GetInWinNtVersionRegistry<string>("ReleaseId");
        public string BuildNumber => GetInWinNtVersionRegistry<string>("CurrentBuild");
        public string BuildLabName => GetInWinNtVersionRegistry<string>("BuildLabEx");
        public string Language => CultureInfo.InstalledUICulture.TwoLetterISOLanguageName;
        public const int WSL2MinBuildNumber = 19018;
        public const int WSL2BackportMinBuildNumber = 18362;
        public const int WSL2BackportMinUBR = 1040;

        // A WSL2 backport to older builds (Current build = 18362), detailed in https://docs.microsoft.com/en-us/windows/wsl/install-win10#major-update-of-version-1909-and-lower,
        // requires a minimum UBR.
        private bool CanRunWSL2Normal
        {
            get
            {
                // A missing or non-numeric CurrentBuild gives false, never an exception.
                return int.TryParse(BuildNumber, out int buildNumber) && buildNumber >= WSL2MinBuildNumber;
            }
        }

        private bool CanRunWSL2BackPort
        {
            get
            {
                // Example: build 18363 with UBR 1040 passes. Build 18362 with UBR 1039 fails.
                return int.TryParse(BuildNumber, out int buildNumber) && buildNumber >= WSL2BackportMinBuildNumber && UBR >= WSL2BackportMinUBR;
            }
        }

        /// <seealso cref="https://docs.microsoft.com/en-us/windows/wsl/install-win10"/>
        public bool CanRunWSL2 => CanRunWSL2Normal || CanRunWSL2BackPort;

        /// <summary>
        /// Specified Windows Edition is Home or not.
        /// </summary>
        public bool IsHome => _knownHomeEditions.Contains(this.Edition);

        /// <summary>
        /// Get UBR which is the revision number of the Windows system.
        /// </summary>
        public int UBR => GetInWinNtVersionRegistry<int>("UBR");
    }
}
