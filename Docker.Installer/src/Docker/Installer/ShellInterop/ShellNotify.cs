using System;
using System.Runtime.InteropServices;
using Docker.Core.Logging;

namespace Docker.Installer.ShellInterop
{
    /// <summary>
    /// Tells Explorer that files changed, so that it drops its cached icons.
    /// </summary>
    internal static class ShellNotify
    {
        private const int ShcneUpdateItem = 0x00002000;
        private const int ShcneAssocChanged = 0x08000000;
        private const uint ShcnfIdList = 0x0000;
        private const uint ShcnfPathW = 0x0005;

        public static void IconsChanged(string exePath, ILogger log)
        {
            log.Info("Notifying the shell that the icon of " + exePath + " changed");
            var path = Marshal.StringToHGlobalUni(exePath);
            try
            {
                SHChangeNotify(ShcneUpdateItem, ShcnfPathW, path, IntPtr.Zero);
            }
            finally
            {
                Marshal.FreeHGlobal(path);
            }
            SHChangeNotify(ShcneAssocChanged, ShcnfIdList, IntPtr.Zero, IntPtr.Zero);
        }

        [DllImport("shell32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);
    }
}
