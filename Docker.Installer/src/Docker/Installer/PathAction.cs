/*
 * Adds a directory to, or removes it from, the Path value stored under a registry key, then
 * broadcasts an environment change so running programs can pick it up. DoAsync appends the
 * resolved directory when it is not already an entry, and UndoAsync removes every matching entry.
 * Both read and write the raw string, so other entries and their %VAR% references are kept as
 * written. The directory resolves against the common application data folder or against BasePath,
 * depending on BasePathKind.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Docker.Core.Logging;
using Docker.Core.UpdateDownloader;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using Docker.Installer.Analytics;

namespace Docker.Installer
{
    internal class PathAction : IStep
    {

        /// <summary>
        /// Only BasePathKind value that moves resolution away from BasePath; the comparison is
        /// exact and case-sensitive.
        /// </summary>
        private const string _commonAppDataKind = "CommonAppDataFolder";

        private readonly string _envRegistryKeyname;

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, UIntPtr wParam, IntPtr lParam, uint fuFlags, uint uTimeout, out UIntPtr lpdwResult);

        internal PathAction(
            string directory,
            string description,
            string basePathKind,
            bool optional,
            RegistryKey hk,
            string envRegistryKeyname,
            WindowsOSVersionPredicate osPredicate = null)
        {
            Directory = directory;
            BasePathKind = basePathKind ?? "";
            Description = description ?? "";
            IsOptional = optional;
            Enabled = true;
            OSCondition = osPredicate;
            HK = hk;
            _envRegistryKeyname = envRegistryKeyname;
        }

        public string Directory { get; }
        public string BasePathKind { get; }
        public RegistryKey HK { get; }

        public ILogger Log { get; set; }
        public string Description { get; }

        public bool IsOptional { get; }

        public bool Enabled { get; set; }

        public string BasePath { get; set; }

        public UninstallInfo Info { get; set; }

        public IAnalytics Analytics { get; set; }

        private static readonly Task _done = Task.FromResult(false);

        public Task DoAsync(CancellationToken cancelToken)
        {
            var fullPath = GetFullPath();
            var path = GetPath();
            var currentDirs = path.Split(';');
            // Entries are compared as exact, case-sensitive strings. For example, Path A;B with
            // fullPath C becomes A;B;C, and an empty Path becomes ;C.
            if(!currentDirs.Contains(fullPath)) { 
                path = $"{path};{fullPath}";
                SetPath(path);
            }
            return _done;
        }

        public Task UndoAsync()
        {
            var fullPath = GetFullPath();
            var path = GetPath();
            var currentDirs = path.Split(';');
            if(currentDirs.Contains(fullPath))
            {
                // Removes every entry equal to fullPath and keeps the rest in order, e.g. A;C;B;C
                // with fullPath C becomes A;B.
                path = string.Join(";", currentDirs.Where(v => v != fullPath));
                SetPath(path);
            }
            return _done;
        }

        public WindowsOSVersionPredicate OSCondition { get; }

        private string GetFullPath()
        {
            if (BasePathKind == _commonAppDataKind )
            {
                // Forward slashes in the configured directory are turned into backslashes so the
                // entry matches Windows-style Path entries.
                return Path.Combine(Paths.CommonApplicationData, Directory.Replace('/', '\\'));
            }

            return Path.Combine(BasePath, Directory.Replace('/', '\\'));
        }

        private string GetPath()
        {
            // CreateSubKey opens the key and creates it if absent. A missing value reads as an
            // empty string, and DoNotExpandEnvironmentNames returns %VAR% tokens unexpanded so
            // writing the value back keeps them.
            return (string)HK.CreateSubKey(_envRegistryKeyname).GetValue("Path", "", RegistryValueOptions.DoNotExpandEnvironmentNames);
        }

        private void SetPath(string path)
        {
            // Written as ExpandString so Windows still expands any %VAR% tokens in the entries.
            HK.CreateSubKey(_envRegistryKeyname).SetValue("Path", path, RegistryValueKind.ExpandString);
            BroadcastSettingsChange();
        }

        private void BroadcastSettingsChange()
        {
            UIntPtr lpdwResult;
            var environment = Marshal.StringToHGlobalUni("Environment");
            // Sends WM_SETTINGCHANGE with "Environment" to all top-level windows (HWND_BROADCAST).
            // It uses SMTO_ABORTIFHUNG and a 5000 ms timeout per window, so a hung window cannot
            // block the installer indefinitely.
            SendMessageTimeout((IntPtr)0xffff, 0x001A, UIntPtr.Zero, environment, 2, 5000, out lpdwResult);
            Marshal.FreeHGlobal(environment);
        }
    }
}
