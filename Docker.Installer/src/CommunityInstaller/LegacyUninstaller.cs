using System.Runtime.InteropServices;
using System.Text;

namespace CommunityInstaller
{
    /// <summary>
    /// Detects and removes a product registered under a fixed Windows Installer upgrade code.
    /// </summary>
    public class LegacyUninstaller
    {
        private const string UpgradeCode = "{6E2F3AC9-FBD2-47AC-BDB9-0D8364594C06}";

        public string InstalledProductCode
        {
            get
            {
                // A braced GUID is 38 characters, plus one for the terminator. The return code is
                // ignored. With no related product the buffer stays empty, which reads as "not
                // installed".
                var sb = new StringBuilder(39);
                // Index 0 reports only the first related product.
                NativeMethods.MsiEnumRelatedProducts(UpgradeCode, 0, 0, sb);
                return sb.ToString();
            }
        }

        public bool IsLegacyPackagedInstalled => !string.IsNullOrEmpty(InstalledProductCode);

        public void Uninstall()
        {
            var productCode = InstalledProductCode;
            // INSTALLSTATE_ABSENT removes the product, and NEWINSTALLER=1 is passed as a property
            // to the package. The return code is ignored; callers re-check
            // IsLegacyPackagedInstalled.
            NativeMethods.MsiConfigureProductEx(InstalledProductCode, NativeMethods.InstallLevel.INSTALLLEVEL_DEFAULT,
                NativeMethods.InstallState.INSTALLSTATE_ABSENT, @"NEWINSTALLER=1");
        }

        private class NativeMethods
        {
            public enum InstallState
            {
                INSTALLSTATE_ADVERTISED = 1,  // Feature is advertised
                INSTALLSTATE_ABSENT = 2,  // Uninstalls the feature
                INSTALLSTATE_LOCAL = 3,  // Installs the feature to the local computer
                INSTALLSTATE_SOURCE = 4,  // Installs the feature to run from the package source, either the network or media
                INSTALLSTATE_DEFAULT = 5,  // Installs the feature to run locally or from source based on how the feature is advertised
            }
            public enum InstallLevel
            {
                /// <summary>
                /// Install at the product default
                /// </summary>
                INSTALLLEVEL_DEFAULT = 0,

                /// <summary>
                /// Install at the lowest available installation level
                /// </summary>
                INSTALLLEVEL_MINIMUM = 1,

                /// <summary>
                /// Install at the highest available installation level
                /// </summary>
                INSTALLLEVEL_MAXIMUM = 0xffff,
            };

            [DllImport("msi.dll", CharSet = CharSet.Auto)]
            public static extern uint MsiEnumRelatedProducts(string strUpgradeCode, int reserved, int iIndex,
                StringBuilder sbProductCode);

            [DllImport("msi.dll", EntryPoint = "MsiConfigureProductExW", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Winapi)]
            public static extern uint MsiConfigureProductEx(
                string productCode,
                NativeMethods.InstallLevel installLevel,
                NativeMethods.InstallState state,
                string properties);
        }
    }
}
