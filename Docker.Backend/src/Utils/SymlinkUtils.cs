/*
 * Creates and removes hard links and symbolic links through Win32 calls.
 * CreateHardLinksForExecutables links each .exe of a folder into another folder through the
 * overwrite-aware CreateHardLink and logs failures file by file. UninstallHardLinks deletes files
 * in a link folder that match a file in one of the given source folders. A match is by name, and
 * optionally by creation time and size. Target folders created here get global write permission
 * removed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Docker.Core;

namespace Docker.Backend.Utils
{
    public class SymlinkUtils
    {
        /// <summary>
        /// The native call takes the new link name first and the existing file second.
        /// </summary>
        [DllImport("Kernel32.dll", EntryPoint = "CreateHardLink", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateHardLink(
            string lpFileName,
            string lpExistingFileName,
            IntPtr lpSecurityAttributes);

        [DllImport("Kernel32.dll", EntryPoint = "CreateSymbolicLink", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool CreateSymbolicLink(string lpSymlinkFileName, string lpTargetFileName, UInt32 dwFlags);

        /// <summary>
        /// Returns without work when the folder is missing or empty. Only names ending in .exe,
        /// compared case-sensitively, are linked, and a failure on one file is logged while the
        /// loop continues.
        /// </summary>
        public static void CreateHardLinksForExecutables(string executablesFolder, string hardLinksFolder, bool overwrite)
        {
            if (!Directory.Exists(executablesFolder) || Directory.GetFiles(executablesFolder).Length == 0)
                // then we are not inside a versionpack so nothing to do here
                return;

            foreach (string file in Directory.GetFiles(executablesFolder))
            {
                if (file.EndsWith(".exe"))
                {
                    string fileName = Path.GetFileName(file);
                    string hardLink = Path.Combine(hardLinksFolder, fileName);
                    try
                    {
                        // Binds to the public overload below because the third argument is a bool.
                        CreateHardLink(file, hardLink, overwrite);
                    }
                    catch (Exception e)
                    {
                        new Logger("SymlinkUtils").Warning($"Error creating hard link for {fileName} from {file} to {hardLink}: {e}");
                    }
                }
            }
        }

        /// <summary>
        /// Links targetFile to sourceFile. With overwrite false an existing target is kept;
        /// otherwise the target is deleted first, with delete errors ignored. A native failure
        /// throws Win32Exception carrying the last Win32 error.
        /// </summary>
        public static void CreateHardLink(string sourceFile, string targetFile, bool overwrite)
        {
            var targetFolder = Path.GetDirectoryName(targetFile);
            if (!Directory.Exists(targetFolder))
            {
                Directory.CreateDirectory(targetFolder);
                // Permissions are tightened only on a folder created here; an existing folder
                // keeps its own.
                PermissionUtils.RemoveGlobalWrite(targetFolder);
            }

            if (!overwrite && File.Exists(targetFile))
                // nothing to do
                return;

            try
            {
                // if file already exists. cleanup if need be
                File.Delete(targetFile);
            }
            catch
            {
                // if does not exist due to error or whatever - swallow the exception
            }

            if (!CreateHardLink(targetFile, sourceFile, IntPtr.Zero))
                throw new Win32Exception();
        }

        /// <summary>
        /// Deletion failures are logged file by file and never stop the loop.
        /// </summary>
        public static void UninstallHardLinks(string hardLinksFolder, List<string> fromSourceFolders, 
            bool checkCreationDate, bool checkFileSize)
        {
            if (!Directory.Exists(hardLinksFolder))
                return;

            foreach (string file in Directory.GetFiles(hardLinksFolder))
            {
                if (HardLinkMustBeDeleted(fromSourceFolders, file, checkCreationDate, checkFileSize))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception e)
                    {
                        new Logger("SymlinkUtils").Warning("Failed to delete hard link " 
                            + file + ". Error was: " + e.Message);
                        // keep going with other files, no exception!
                    }
                }
            }
        }

        private static bool HardLinkMustBeDeleted(List<string> fromSourceFolders, string file, 
            bool checkCreationDate, bool checkFileSize)
        {
            // A null list deletes every file in the folder, while an empty list deletes none.
            if (fromSourceFolders == null)
                // null = delete everything, there is no source
                return true;

            foreach (string sourceFolder in fromSourceFolders)
            {
                if (Directory.Exists(sourceFolder))
                {
                    foreach (string sourceFile in Directory.GetFiles(sourceFolder))
                    {
                        if (IsHardLinkTo(file, sourceFile, checkCreationDate, checkFileSize))
                            return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Matches on metadata only, not file identity: the same name, plus equal UTC creation time
        /// and equal length when those checks are requested. A 1000-byte docker.exe link and a
        /// 1200-byte source docker.exe match unless checkFileSize is true.
        /// </summary>
        private static bool IsHardLinkTo(string file1, string file2, bool checkCreationDate, bool checkFileSize)
        {
            FileInfo f1 = new FileInfo(file1);
            FileInfo f2 = new FileInfo(file2);
            if (f1.Name != f2.Name)
                return false;

            if (checkCreationDate && (f1.CreationTimeUtc != f2.CreationTimeUtc))
                return false;

            if (checkFileSize && (f1.Length != f2.Length))
                return false;

            return true;
        }

        /// <summary>
        /// Same flow as CreateHardLink but makes a symbolic link; flag 0 asks for a file link
        /// rather than a directory link.
        /// </summary>
        public static void CreateSymbolicLink(string sourceFile, string targetFile, bool overwrite)
        {
            var targetFolder = Path.GetDirectoryName(targetFile);
            if (!Directory.Exists(targetFolder))
            {
                Directory.CreateDirectory(targetFolder);
                PermissionUtils.RemoveGlobalWrite(targetFolder);
            }

            if (!overwrite && File.Exists(targetFile))
                // nothing to do
                return;

            try
            {
                // if file already exists. cleanup if need be
                File.Delete(targetFile);
            }
            catch
            {
                // if does not exist due to error or whatever - swallow the exception
            }

            if (!CreateSymbolicLink(targetFile, sourceFile, 0))
                throw new Win32Exception();
        }
    }
}
