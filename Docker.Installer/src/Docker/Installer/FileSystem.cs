using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Docker.Core.Logging;
using Docker.Installer.Analytics;

namespace Docker.Installer
{
    /// <summary>
    /// File operations of the install and update phases: deleting, moving whole trees with byte
    /// progress, measuring, and finding the processes that hold files.
    /// </summary>
    internal static class FileSystem
    {
        private const int Retries = 5;
        private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// Deletes the folder if it exists. Returns false when it could not be deleted; with
        /// ignoreErrors false the error is thrown instead.
        /// </summary>
        public static bool TryToDeleteDirectory(string path, bool recursive = true, bool ignoreErrors = true)
        {
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                return true;
            }
            try
            {
                Directory.Delete(path, recursive);
                return true;
            }
            catch (Exception) when (ignoreErrors)
            {
                return false;
            }
        }

        /// <summary>
        /// Moves every file of src into the same relative place under dst, replacing files already
        /// there, and reports the bytes moved as 0..100. Folders emptied by the move are removed;
        /// src itself stays.
        /// </summary>
        public static void MoveDirectoryContents(string src, string dst, ILogger logger, IProgress<double> progress = null)
        {
            src = Path.GetFullPath(src).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            Directory.CreateDirectory(dst);
            var files = Directory.GetFiles(src, "*", SearchOption.AllDirectories);
            var directories = Directory.GetDirectories(src, "*", SearchOption.AllDirectories);
            long total = files.Sum(f => new FileInfo(f).Length);
            long moved = 0;
            logger?.Info($"Moving {files.Length} files ({total} bytes) from {src} to {dst}");

            foreach (var directory in directories)
            {
                Directory.CreateDirectory(Path.Combine(dst, Relative(src, directory)));
            }
            foreach (var file in files)
            {
                var target = Path.Combine(dst, Relative(src, file));
                var length = new FileInfo(file).Length;
                if (File.Exists(target))
                {
                    File.SetAttributes(target, FileAttributes.Normal);
                    File.Delete(target);
                }
                File.Move(file, target);
                moved += length;
                progress?.Report(total == 0 ? 100 : 100.0 * moved / total);
            }
            // Deepest first, so that each folder is empty when it is removed.
            foreach (var directory in directories.OrderByDescending(d => d.Length))
            {
                if (!Directory.EnumerateFileSystemEntries(directory).Any())
                {
                    Directory.Delete(directory);
                }
            }
            progress?.Report(100);
        }

        public static long GetAvailableDiskSpaceBytes(string path)
        {
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))).AvailableFreeSpace;
        }

        public static long GetDirectorySizeBytes(string path)
        {
            if (!Directory.Exists(path))
            {
                return 0;
            }
            return new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }

        /// <summary>
        /// Deletes a file, retrying while it is in use. A file that stays locked is renamed aside,
        /// so its name is free again, and deleted at the next reboot.
        /// </summary>
        public static async Task DeleteFileAsync(IAnalytics analytics, string file, string basePath)
        {
            if (!File.Exists(file))
            {
                return;
            }
            try
            {
                await RetryWithDelayAsync(() =>
                {
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                    return Task.CompletedTask;
                });
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                var aside = file + "." + Guid.NewGuid().ToString("N") + ".old";
                File.Move(file, aside);
                if (!MoveFileEx(aside, null, MoveFileDelayUntilReboot))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Cannot schedule the deletion of " + aside);
                }
                analytics?.TrackEventScheduleDeletion(basePath, file);
            }
        }

        /// <summary>
        /// Runs the action, trying again after a short delay while it fails with a file error.
        /// </summary>
        public static async Task RetryWithDelayAsync(Func<Task> action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    await action();
                    return;
                }
                catch (Exception e) when (attempt < Retries && (e is IOException || e is UnauthorizedAccessException))
                {
                    await Task.Delay(RetryDelay);
                }
            }
        }

        /// <summary>
        /// Names of the processes holding a file under the folder, from the Restart Manager.
        /// </summary>
        public static IList<string> GetLockingProcesses(string path)
        {
            var names = new List<string>();
            var files = Directory.Exists(path) ? Directory.GetFiles(path, "*", SearchOption.AllDirectories) : new string[0];
            if (files.Length == 0 || RmStartSession(out var session, 0, Guid.NewGuid().ToString()) != 0)
            {
                return names;
            }
            try
            {
                if (RmRegisterResources(session, (uint)files.Length, files, 0, null, 0, null) != 0)
                {
                    return names;
                }
                uint needed = 0, count = 0;
                RM_PROCESS_INFO[] infos = null;
                int result;
                do
                {
                    count = needed;
                    infos = new RM_PROCESS_INFO[count];
                    result = RmGetList(session, out needed, ref count, infos, out _);
                } while (result == ErrorMoreData);
                if (result == 0)
                {
                    names.AddRange(infos.Take((int)count).Select(i => i.strAppName).Distinct());
                }
                return names;
            }
            finally
            {
                RmEndSession(session);
            }
        }

        private static string Relative(string root, string path)
        {
            return path.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        #region Win32

        private const int MoveFileDelayUntilReboot = 0x4;
        private const int ErrorMoreData = 234;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern bool MoveFileEx(string existingFileName, string newFileName, int flags);

        [StructLayout(LayoutKind.Sequential)]
        private struct RM_UNIQUE_PROCESS
        {
            public int dwProcessId;
            public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RM_PROCESS_INFO
        {
            public RM_UNIQUE_PROCESS Process;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string strAppName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string strServiceShortName;
            public int ApplicationType;
            public uint AppStatus;
            public uint TSSessionId;
            [MarshalAs(UnmanagedType.Bool)]
            public bool bRestartable;
        }

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, string strSessionKey);

        [DllImport("rstrtmgr.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern int RmEndSession(uint pSessionHandle);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames,
            uint nApplications, RM_UNIQUE_PROCESS[] rgApplications, uint nServices, string[] rgsServiceNames);

        [DllImport("rstrtmgr.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo,
            [In, Out] RM_PROCESS_INFO[] rgAffectedApps, out uint lpdwRebootReasons);

        #endregion
    }
}
