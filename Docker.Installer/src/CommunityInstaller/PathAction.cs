/*
 * Step that adds one directory to the machine-wide Path in the HKLM environment key and removes it
 * on undo. The directory is resolved against CommonAppData\DockerDesktop when basePathKind is
 * "CommonAppDataFolder", and against BasePath otherwise, with forward slashes turned into
 * backslashes. Every write to Path is followed by a broadcast of a settings change for
 * "Environment", so running programs can reload their environment. Membership is an exact,
 * case-sensitive match on each ';'-separated segment.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Windows.Data.Json;

namespace CommunityInstaller
{

    internal class PathAction : IStep
    {
        static string _envRegistryKeyname = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";

        /// <summary>
        /// Both directions do their work synchronously and return this completed task.
        /// </summary>
        private static Task _done = Task.FromResult(false);

        public ILog Log { get; set; }

        public string Description { get; }
        public bool IsOptional { get; }

        public bool Enabled { get; set; }

        public string BasePath { get; set; }

        public UninstallInfo Info { get; set; }

        public Analytics.IAnalytics Analytics { get; set; }

        public string Directory { get; }

        private static readonly string CommonAppDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DockerDesktop");

        private static readonly string _commonAppDataKind = "CommonAppDataFolder";
        public string BasePathKind { get; }

        private PathAction(string directory, string description, string basePathKind, bool optional, WindowsOSVersionPredicate osPredicate = null)
        {
            this.Directory = directory;
            this.BasePathKind = basePathKind;
            this.Description = description;
            this.IsOptional = optional;
            this.Enabled = true;
            this.OSCondition = osPredicate;
        }

        /// <summary>
        /// "dir" and "optional" are required and throw if missing. "description" and "basePathKind"
        /// default to "".
        /// </summary>
        internal static PathAction FromJson(JsonObject jobj)
        {
            return new PathAction(
              jobj.GetNamedString("dir"),
              jobj.GetNamedString("description", ""),
              basePathKind: jobj.GetNamedString("basePathKind", ""),
              optional: jobj.GetNamedBoolean("optional"),
              osPredicate: WindowsOSVersionPredicate.ParseOrNull(jobj.GetNamedString("osCondition", string.Empty)));
        }

        /// <summary>
        /// Example: Directory "resources/bin" with BasePath C:\Program Files\Docker\Docker gives
        /// C:\Program Files\Docker\Docker\resources\bin.
        /// </summary>
        private string GetFullPath()
        {
            if (BasePathKind == _commonAppDataKind)
            {
                return Path.Combine(CommonAppDataFolder, Directory.Replace('/', '\\'));
            }
            else
            {
                return Path.Combine(this.BasePath, this.Directory.Replace('/', '\\'));
            }
        }

        public Task DoAsync(CancellationToken cancelToken)
        {
            var theDir = GetFullPath();
            var currentPath = GetPath();

            // A segment that differs only in case or a trailing backslash counts as absent, so the
            // directory is appended. Example: "A;B" becomes "A;B;<dir>", and an empty Path becomes
            // ";<dir>".
            var parts = currentPath.Split(';');
            if (!parts.Contains(theDir))
            {
                var newPath = currentPath + ';' + theDir;
                SetPath(newPath);
            }

            return _done;
        }

        public Task UndoAsync()
        {
            var theDir = GetFullPath();
            var currentPath = GetPath();

            var parts = currentPath.Split(';');
            if (parts.Contains(theDir))
            {
                // Removes every segment equal to the directory and keeps the rest in order. The
                // Path is written only when a match exists.
                var newPath = string.Join(";", parts.Where(v => v != theDir));
                SetPath(newPath);
            }

            return _done;
        }

        private string GetPath()
        {
            var rkey = Registry.LocalMachine.CreateSubKey(_envRegistryKeyname);
            // DoNotExpandEnvironmentNames keeps %VAR% references as raw text, so writing them back
            // as ExpandString preserves them. A missing value reads as "".
            return (string)rkey.GetValue("Path", "", RegistryValueOptions.DoNotExpandEnvironmentNames);
        }

        private void SetPath(string path)
        {
            var rkey = Registry.LocalMachine.CreateSubKey(_envRegistryKeyname);
            rkey.SetValue("Path", path, RegistryValueKind.ExpandString);

            BroadcastSettingsChange();
        }

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessageTimeout(
            IntPtr hWnd,
            uint msg,
            UIntPtr wParam,
            IntPtr lParam,
            uint fuFlags,
            uint uTimeout,
            out UIntPtr lpdwResult);

        private void BroadcastSettingsChange()
        {
            // lParam must point to the Unicode string "Environment". It is allocated here and
            // freed once the call returns.
            var dimResult = Marshal.StringToHGlobalUni("Environment");

            var HWND_BROADCAST = new IntPtr(0xffff);
            const int WM_SETTINGCHANGE = 0x1a;

            // 0x2 is SMTO_ABORTIFHUNG, so hung windows are skipped, and each window gets up to
            // 5000 ms. The result is ignored.
            SendMessageTimeout(
                HWND_BROADCAST,
                WM_SETTINGCHANGE,
                UIntPtr.Zero, dimResult,
                (uint)0x2,
                5000,
                out var lpdwResult);

            Marshal.FreeHGlobal(dimResult);
        }

        public WindowsOSVersionPredicate OSCondition { get; }
    }
}
