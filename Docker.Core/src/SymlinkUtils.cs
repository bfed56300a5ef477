/*
 * Publishes every .exe in a source folder into a link folder, as hard links when both paths share
 * a root and as plain copies otherwise. When a plugin of the same file name already sits in the
 * user CLI plugins folder, it is kept if newer than the source, and otherwise moved into a fresh
 * GUID-named subfolder of the plugins tmp folder, because a running plugin may not be deletable;
 * if publishing then fails it is moved back. Per-binary failures are collected and thrown together
 * as one IOException after all binaries are tried, leaving the tmp folder untouched. On success
 * the whole tmp folder, including leftovers from earlier runs, is deleted, and anything that
 * resists deletion is registered for removal at the next reboot.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Docker.Core.Logging;

namespace Docker.Core
{
    public class SymlinkUtils
    {
        [Flags]
        internal enum MoveFileFlags
        {
            /// <summary>
            /// With a null destination, MoveFileEx and this flag register the path for deletion at
            /// the next restart instead of deleting it now.
            /// </summary>
            DelayUntilReboot = 0x00000004
        }

        /// <summary>
        /// The native argument order is new link name first, existing file second; the public
        /// two-string CreateHardLink below maps its (source, target) parameters to that order.
        /// </summary>
        [DllImport("Kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        static extern bool CreateHardLink(string lpFileName, string lpExistingFileName,
            System.IntPtr lpSecurityAttributes);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName,
            MoveFileFlags dwFlags);

        public static void CreateHardLinksForCliPlugins(string executablesFolder, string hardLinksFolder,
            IProgress<double> progress = null)
        {
            // A missing source folder is a silent no-op: no folders are created and no progress is
            // reported.
            if (!Directory.Exists(executablesFolder))
            {
                return;
            }

            new DirectoryInfo(hardLinksFolder).Create();
            string tmpFolder = Paths.UserCliPluginsTmpFolder;
            // A unique subfolder per run keeps files moved aside now from colliding with ones from
            // earlier runs that could not be deleted.
            string tmpSubFolder = Path.Combine(tmpFolder, Guid.NewGuid().ToString());
            Directory.CreateDirectory(tmpSubFolder);

            List<string> failedBinaries = new List<string>();
            // Only top-level files ending in .exe, case-insensitively. Progress after binary i is
            // (i+1)/count*100, so four binaries report 25, 50, 75 and 100.
            var binaries = Directory.GetFiles(executablesFolder).Where(f => f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)).ToList();
            for (int i = 0; i < binaries.Count; i++)
            {
                string sourceFile = binaries[i];
                string binary = Path.GetFileName(sourceFile);
                string targetFile = Path.Combine(hardLinksFolder, binary);
                string existingCliPlugin = Path.Combine(Paths.UserCliPluginsFolder, binary);
                try
                {
                    if (File.Exists(existingCliPlugin))
                    {
                        try
                        {
                            var newPluginVersion = new CliPluginVersion(sourceFile);
                            var currentPluginVersion = new CliPluginVersion(existingCliPlugin);
                            // Keeping a newer existing plugin skips linking this binary entirely;
                            // progress is reported here because continue bypasses the report at
                            // the end of the loop.
                            if (newPluginVersion.IsOlderThan(currentPluginVersion))
                            {
                                new Logger("SymlinkUtils").Info("Keeping newer existing cli plugin " + existingCliPlugin);
                                progress?.Report(((double)(i + 1)) / binaries.Count * 100);
                                continue;
                            }
                            else
                            {
                                MoveOldCliPlugin(existingCliPlugin, tmpSubFolder);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A plugin whose version cannot be read is treated as replaceable and
                            // moved aside.
                            new Logger("SymlinkUtils").Warning(
                                $"Failed to check version of existing cli plugin {existingCliPlugin}, removing it: {ex}");
                            MoveOldCliPlugin(existingCliPlugin, tmpSubFolder);
                        }
                    }
                    // Resolves to the public (source, target) overload, which deletes any existing
                    // target first.
                    CreateHardLink(sourceFile, targetFile);
                }
                catch (Exception e)
                {
                    failedBinaries.Add(binary);
                    new Logger("SymlinkUtils").Error(
                        $"Failed to create hard link for {binary} from {sourceFile} to {targetFile}: {e}");
                    // Moves back the plugin set aside for this binary, if any, so a failed publish
                    // does not leave the user without it.
                    RestoreOldCliPlugin(tmpSubFolder, binary, existingCliPlugin);
                }
                if (progress != null)
                {
                    progress.Report(((double)(i + 1)) / binaries.Count * 100);
                }
            }

            // Reached only after every binary was attempted; throwing here skips the tmp cleanup
            // below.
            if (failedBinaries.Count > 0)
            {
                throw new IOException($"Failed to create hard links for CLI plugins in {hardLinksFolder}: " +
                                      $"{string.Join(", ", failedBinaries)}.");
            }

            try
            {
                // Cleans the parent tmp folder, not just this run's subfolder, so leftovers from
                // earlier runs are retried too.
                CleanUpTmpFolder(tmpFolder);
            }
            catch (Exception e)
            {
                new Logger("SymlinkUtils").Warning($"Failed to delete tmp folder {tmpFolder}: {e}");
            }
        }

        /// <summary>
        /// Depth-first: deletes files, recurses into subfolders, then removes the folder itself.
        /// Directory.Delete is non-recursive, so a folder still holding an undeletable file fails
        /// and is scheduled for reboot deletion instead.
        /// </summary>
        private static void CleanUpTmpFolder(string tmpFolder)
        {
            if (!Directory.Exists(tmpFolder))
            {
                return;
            }
            
            foreach (var file in Directory.GetFiles(tmpFolder))
            {
                try
                {
                    new Logger("SymlinkUtils").Info("Deleting " + file);
                    File.Delete(file);
                }
                catch (Exception e)
                {
                    new Logger("SymlinkUtils").Warning($"Failed to delete {file}, scheduling for deletion at next reboot: {e}");
                    ScheduleForDeletion(file);
                }
            }

            foreach (var directory in Directory.GetDirectories(tmpFolder))
            {
                CleanUpTmpFolder(directory);
            }

            try
            {
                new Logger("SymlinkUtils").Info("Deleting folder " + tmpFolder);
                Directory.Delete(tmpFolder);
            }
            catch (Exception e)
            {
                new Logger("SymlinkUtils").Warning($"Failed to delete tmp folder {tmpFolder}, scheduling for deletion at next rebot: {e}");
                ScheduleForDeletion(tmpFolder);
            }
        }

        public static void ScheduleForDeletion(string path)
        {
            // Failure is only logged with the Win32 error code; the caller is never told.
            if (!MoveFileEx(path, null, MoveFileFlags.DelayUntilReboot))
            {
                int errorCode = Marshal.GetLastWin32Error();
                new Logger("SymlinkUtils").Warning(
                    $"Failed to schedule {path} for deletion on reboot (Win32 error {errorCode})");
            }
        }

        private static void MoveOldCliPlugin(string sourceFile, string tmpFolder)
        {
            new Logger("SymlinkUtils").Info("Moving cli plugin for deletion " + sourceFile);
            // The file name is kept so RestoreOldCliPlugin can locate it by binary name alone.
            var targetFile = Path.Combine(tmpFolder, Path.GetFileName(sourceFile));
            try
            {
                // Move the previous versions to a tmp folder since they might be in use.
                File.Move(sourceFile, targetFile);
            }
            catch (Exception e)
            {
                // A failed move is swallowed, so the old plugin stays in place and the later link
                // step runs against it.
                new Logger("SymlinkUtils").Warning($"Failed to move and delete cli plugin {sourceFile}: {e}");
            }
        }

        private static void RestoreOldCliPlugin(string tmpFolder, string binary, string existingCliPlugin)
        {
            var oldBinary = Path.Combine(tmpFolder, binary);
            // No file in the tmp subfolder means nothing was moved aside for this binary, so there
            // is nothing to restore.
            if (!File.Exists(oldBinary))
            {
                return;
            }

            // Refuses to overwrite a file that now occupies the plugin path.
            if (File.Exists(existingCliPlugin))
            {
                new Logger("SymlinkUtils").Warning(
                    $"Cannot restore previous cli plugin {existingCliPlugin}: target already exists");
                return;
            }
            
            try
            {
                // Restore the previous versions.
                new Logger("SymlinkUtils").Info("Restoring previous cli plugin " + existingCliPlugin);
                File.Move(oldBinary, existingCliPlugin);
            }
            catch (Exception e)
            {
                new Logger("SymlinkUtils").Error($"Failed to restore previous cli plugin {existingCliPlugin}: {e}");
            }
        }

        public static void CreateHardLink(string sourceFile, string targetFile)
        {
            // Removing the target first is required because neither File.Copy without overwrite
            // nor the native hard-link call replaces an existing file.
            if (File.Exists(targetFile))
            {
                File.Delete(targetFile);
            }

            // Hard links cannot span volumes, so differing path roots fall back to a full copy;
            // for example a source on C:\ and a target on D:\ is copied.
            if (Path.GetPathRoot(sourceFile) != Path.GetPathRoot(targetFile))
            {
                new Logger("SymlinkUtils").Info($"Copying {sourceFile} to {targetFile}");
                File.Copy(sourceFile, targetFile);
                return;
            }

            new Logger("SymlinkUtils").Info($"Creating hardlink {targetFile} -> {sourceFile}");
            // The parameterless Win32Exception picks up the last Win32 error, which SetLastError
            // on the import preserves.
            if (!CreateHardLink(targetFile, sourceFile, IntPtr.Zero))
                throw new Win32Exception();
        }
    }
}
