using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Docker.Installer
{
    /// <summary>
    /// Detects and removes the MSI-based package, located by its upgrade code rather than by a
    /// product code, which differs per release.
    /// </summary>
    public class LegacyUninstaller
    {
        public string InstalledProductCode
        {
            get
            {
                // 39 characters hold a 38-character braced GUID plus the terminating null that
                // msi.dll writes.
                StringBuilder strb = new StringBuilder(39);
                // Only index 0 is read, so when several related products are installed just the
                // first is seen. The return code is ignored; on failure the buffer stays empty.
                NativeMethods.MsiEnumRelatedProducts("{6E2F3AC9-FBD2-47AC-BDB9-0D8364594C06}", 0, 0, strb);

                return strb.ToString();
            }
        }

        /// <summary>
        /// An empty product code from the enumeration means no related product was found.
        /// </summary>
        public bool IsLegacyPackagedInstalled
        {
            get
            {
                return !String.IsNullOrEmpty(this.InstalledProductCode);
            }
        }

        public void Uninstall()
        {
            var productCode = this.InstalledProductCode;
            // Re-enumerates rather than using the local copy; both reads return the same code
            // unless the installed products change in between. NEWINSTALLER=1 is passed as an
            // msiexec-style property to the package's uninstall. The result code is discarded, so
            // a failed removal is not reported here.
            NativeMethods.MsiConfigureProductEx(this.InstalledProductCode, NativeMethods.InstallLevel.INSTALLLEVEL_DEFAULT, NativeMethods.InstallState.INSTALLSTATE_ABSENT, "NEWINSTALLER=1");
        }

        private class NativeMethods
        {
            public enum InstallState : int
            {
                INSTALLSTATE_ADVERTISED = 1,
                INSTALLSTATE_ABSENT = 2,
                INSTALLSTATE_LOCAL = 3,
                INSTALLSTATE_SOURCE = 4,
                INSTALLSTATE_DEFAULT = 5
            }

            public enum InstallLevel : int
            {
                INSTALLLEVEL_DEFAULT = 0,
                INSTALLLEVEL_MINIMUM = 1,
                INSTALLLEVEL_MAXIMUM = 65535
            }

            /// <summary>The MsiEnumRelatedProducts function enumerates products that have a specified upgrade code as an UpgradeCode value in the Upgrade table and are installed.</summary>
            /// <param name="strUpgradeCode">The UpgradeCode GUID of related products being enumerated.</param>
            /// <param name="reserved">This parameter is reserved and must be zero.</param>
            /// <param name="iIndex">The zero-based index of the related product to retrieve. To enumerate all related products, an application should initially call the function with iProductIndex set to zero. While the function continues returning ERROR_SUCCESS, an application should increment the value of iProductIndex by one until no more related products are found.</param>
            /// <param name="sbProductCode">A pointer to the buffer that receives the product code GUID of the related products. The buffer should be 39 characters long to accommodate the 38 characters of the GUID plus the terminating null character.</param>
            /// <returns>If the function succeeds, the return value is ERROR_SUCCESS.</returns>
            [DllImport("msi.dll", EntryPoint = "MsiEnumRelatedProducts", CharSet = CharSet.Auto)]
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            public static extern UInt32 MsiEnumRelatedProducts(string strUpgradeCode, Int32 reserved, Int32 iIndex, StringBuilder sbProductCode);

            /// <summary>The MsiConfigureProduct function installs or uninstalls the specified product.</summary>
            /// <param name="productCode">GUID that is the product code for the product to be installed or removed</param>
            /// <param name="installLevel">The installation level for properties that have not been previously set. This parameter can be one of the following values or any other integer specified by the package developer.</param>
            /// <param name="state">Specifies the install state for the product.</param>
            /// <param name="properties">Command line property-value pairs to pass to the Windows Installer service as in an msiexec command line.</param>
            [DllImport("msi.dll", EntryPoint = "MsiConfigureProductExW", CharSet = CharSet.Unicode)]
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            public static extern uint MsiConfigureProductEx(string productCode, InstallLevel installLevel, InstallState state, string properties);
        }
    }
}
