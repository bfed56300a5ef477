/*
 * Rewrites an absolute Windows path so its spelling and letter case match what the file system
 * stores. Ensure validates and normalizes the input, then EnsureForSubPath recurses toward the
 * root. Segments that don't exist are carried along unchanged, and the deepest existing ancestor
 * is opened with CreateFileW and resolved through GetFinalPathNameByHandleW. If that answer
 * differs from the requested path ignoring case, the parent's listing supplies the stored name.
 * ContainsSymlinks separately walks the path and its parents looking for reparse points.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Docker.Core {
  public class CanonicalizePath {
    private const int CREATIONDISPOSITIONOPENEXISTING = 3;
    private const int FILEFLAGBACKUPSEMANTICS = 0x02000000;
    private const int ERRORINVALIDFUNCTION = 0x01;

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string lpFileName, int dwDesiredAccess, int dwShareMode, IntPtr securityAttributes, int dwCreationDisposition, int dwFlagsAndAttributes, IntPtr hTemplateFile);

    [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW",
        CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetFinalPathNameByHandle([In] SafeFileHandle hFile, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder lpszFilePath, [In] int cchFilePath, [In] int dwFlags);

    public static string Ensure(string path) {
      if(string.IsNullOrWhiteSpace(path)) {
        throw new ArgumentException("Path is empty.");
      }

      if(!Path.IsPathRooted(path)) {
        throw new ArgumentException("Path must be absolute.");
      }

      // A bare drive such as "C:" (length 2) becomes "C:\", since GetFullPath on "C:" alone
      // resolves to that drive's current directory and not its root.
      if(path.Length < 3) {
        path = $"{path}{Path.DirectorySeparatorChar}";
      }

      var newPath = Path.GetFullPath(path);
      // Trailing separators are trimmed except on a root like "C:\" (length 3), so "C:\Temp\"
      // becomes "C:\Temp" while the root keeps its backslash.
      if(newPath.Length > 3) {
        newPath = newPath.TrimEnd(Path.DirectorySeparatorChar);
      }

      return EnsureForSubPath(newPath, "");
    }

    /// <summary>
    /// True when the path or one of its existing parents is a symbolic link or another reparse
    /// point.
    /// </summary>
    public static bool ContainsSymlinks(string path) {
      // The walk ends when GetDirectoryName returns null at the root; parents that don't exist are
      // skipped and the loop goes on.
      for(var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current)) {
        if((Directory.Exists(current) || File.Exists(current)) && File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint)) {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// path is the part still to resolve and pathEnd the tail collected so far; each call returns
    /// the resolved path with pathEnd appended. For "C:\a\missing\x" where only "C:\a" exists, "x"
    /// and then "missing" are carried upward until "C:\a" resolves.
    /// </summary>
    private static string EnsureForSubPath(string path, string pathEnd) {
      // if path is empty, terminate
      if(string.IsNullOrEmpty(path)) {
        return pathEnd;
      }

      // if path does not exist, navigate back to find a parent directory that exists
      if(!Directory.Exists(path) && !File.Exists(path)) {
        var parent = Path.GetDirectoryName(path);
        // With no parent left, the path is returned as given plus the tail.
        if(string.IsNullOrEmpty(parent)) {
          return Path.Combine(path, pathEnd);
        }
        return Path.Combine(EnsureForSubPath(parent, Path.GetFileName(path)), pathEnd);
      }

      // if path exists, try to resolve the parent folder path matching the actual file system
      using(var directoryHandle = CreateFile(path, 0, 2, IntPtr.Zero, CREATIONDISPOSITIONOPENEXISTING, FILEFLAGBACKUPSEMANTICS, IntPtr.Zero)) {
        if(directoryHandle.IsInvalid) {
          throw new Win32Exception();
        }

        // The buffer's capacity is passed as the character limit for the final path.
        var finalFilePathBuilder = new StringBuilder(16184);

        var result = GetFinalPathNameByHandle(directoryHandle, finalFilePathBuilder, finalFilePathBuilder.Capacity, 0);
        if(result == 0) {
          int error = Marshal.GetLastWin32Error();
          // ERROR_INVALID_FUNCTION means the volume can't report a final path; the input path is
          // then used in its place.
          if(error != ERRORINVALIDFUNCTION) {
            throw new Win32Exception(error);
          }

          finalFilePathBuilder.Append(path);
        }

        var finalParentPath = finalFilePathBuilder.ToString();
        // The final path comes back with the "\\?\" prefix, or "\\?\UNC\" for a network share,
        // which is removed before comparing.
        if(finalParentPath.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) {
          finalParentPath = @"\\" + finalParentPath.Substring(8);
        } else if(finalParentPath.Length >= 4 && finalParentPath.StartsWith(@"\\?\")) {
          finalParentPath = finalParentPath.Substring(4);
        }

        var desiredParentPath = Path.GetFullPath(path);
        // Comparison ignores case via ToLower; on a mismatch the name is looked up in the parent's
        // listing, whose stored spelling replaces it, and the parent is resolved recursively the
        // same way.
        if(finalParentPath.ToLower() != desiredParentPath.ToLower()) {
          var parent = Path.GetDirectoryName(desiredParentPath);
          var name = Path.GetFileName(desiredParentPath);
          if(Directory.Exists(parent) || File.Exists(parent)) {
            // The search pattern is the name itself, so the first match supplies the name as
            // stored on disk.
            var parentEntries = (new DirectoryInfo(parent)).GetFileSystemInfos(name, SearchOption.TopDirectoryOnly);
            return Path.Combine(EnsureForSubPath(parent, parentEntries.FirstOrDefault().Name), pathEnd);
          }
          // If the parent can't be found, the name is carried upward unchanged.
          return Path.Combine(EnsureForSubPath(parent, name), pathEnd);
        }

        // A match means the handle already gave the stored spelling, so only the tail is appended.
        return Path.Combine(finalParentPath, pathEnd);
      }
    }
  }
}
