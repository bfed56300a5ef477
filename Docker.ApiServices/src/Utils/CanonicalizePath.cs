/*
 * Turns a path into the spelling Windows reports for the opened file or directory, without the
 * \\?\ prefix. Ensure normalises the input and passes it to EnsureForSubPath. That method recurses
 * upward: segments that don't exist are kept as given and appended to the canonical form of their
 * nearest existing ancestor. Existing paths are opened with CreateFile and resolved with
 * GetFinalPathNameByHandle, and Win32 failures surface as Win32Exception.
 */
using Docker.Core;
using Microsoft.Win32.SafeHandles;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Docker.ApiServices.Utils
{
    public class CanonicalizePath
    {
        private const int CREATIONDISPOSITIONOPENEXISTING = 3;
        private const int FILEFLAGBACKUPSEMANTICS = 0x02000000;
        private const int ERRORINVALIDFUNCTION = 1;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(
            String lpFileName,
            int dwDesiredAccess,
            int dwShareMode,
            IntPtr securityAttributes,
            int dwCreationDisposition,
            int dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetFinalPathNameByHandle(
            [In] SafeFileHandle hFile,
            [MarshalAs(UnmanagedType.LPTStr)] StringBuilder lpszFilePath,
            [In] int cchFilePath,
            [In] int dwFlags);

        public static string Ensure(string path)
        {
            // Trailing separators are trimmed except on a bare root: "C:\Foo\" becomes "C:\Foo",
            // but "C:\" (rooted, length 3) is kept so it still names the drive root.
            var result = Path.GetFullPath(path);
            if (result.Length > 3 || !Path.IsPathRooted(result))
            {
                result = result.TrimEnd(Path.DirectorySeparatorChar);
            }

            return EnsureForSubPath(result, "");
        }

        private static string EnsureForSubPath(string path, string pathEnd)
        {
            if (string.IsNullOrEmpty(path))
            {
                return pathEnd;
            }

            // A missing path recurses on its parent and carries its last segment in pathEnd.
            // Example: for C:\a\new\f.txt where only C:\a exists, the result is the canonical C:\a
            // followed by new and f.txt.
            if (!(Directory.Exists(path) || File.Exists(path)))
            {
                return Path.Combine(EnsureForSubPath(Path.GetDirectoryName(path), Path.GetFileName(path)), pathEnd);
            }

            // Backup semantics lets CreateFile open a directory handle, and zero desired access
            // asks only for a handle to query.
            using (
                var directoryHandle = CreateFile(
                    path,
                    0,
                    2,
                    IntPtr.Zero,
                    CREATIONDISPOSITIONOPENEXISTING,
                    FILEFLAGBACKUPSEMANTICS,
                    IntPtr.Zero))
            {
                if (directoryHandle.IsInvalid)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                var result = new StringBuilder(16184);
                // When the call fails with ERROR_INVALID_FUNCTION, the input path is used
                // unchanged; any other error throws.
                if (GetFinalPathNameByHandle(directoryHandle, result, result.Capacity, 0) == 0)
                {
                    int errorCode = Marshal.GetLastWin32Error();
                    if (errorCode != ERRORINVALIDFUNCTION)
                    {
                        throw new Win32Exception(errorCode);
                    }

                    result.Append(path);
                }

                var resultString = result.ToString();
                // Strips the extended-length prefix: \\?\UNC\srv\share becomes \\srv\share, and
                // \\?\C:\x becomes C:\x.
                if (resultString.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
                {
                    resultString = @"\\" + resultString.Substring(8);
                }
                else if (resultString.Length >= 4 && resultString.StartsWith(@"\\?\"))
                {
                    resultString = resultString.Substring(4);
                }

                var fullPath = Path.GetFullPath(path);
                // A case-insensitive mismatch means the handle resolved to a different path than
                // the one given, so the path is rebuilt from its parent. When the parent exists,
                // the child's name comes from the parent's directory listing, so its on-disk
                // spelling is used.
                if (resultString.ToLower() != fullPath.ToLower())
                {
                    // Trigger the recursive call when the directory needs to be expanded
                    // to another path in order to get the canonical path.
                    string parent = Path.GetDirectoryName(fullPath);
                    string children = Path.GetFileName(fullPath);
                    if (Directory.Exists(parent) || File.Exists(parent))
                    {
                        var info = new DirectoryInfo(parent);
                        var subestructure = info.GetFileSystemInfos(children, SearchOption.TopDirectoryOnly);
                        return Path.Combine(EnsureForSubPath(parent, subestructure.FirstOrDefault().Name), pathEnd);
                    }
                    else
                    {
                        return Path.Combine(EnsureForSubPath(parent, children), pathEnd);
                    }
                }

                // The reported path matches the input apart from case, so the reported spelling is
                // kept and pathEnd is appended.
                return Path.Combine(resultString, pathEnd);
            }
        }
    }
}
