/*
 * Performs the individual filesystem steps of removing Windows container state, mostly by
 * delegating to WinHCSUtils and PermissionUtils. Each step acts on one path and reports failure by
 * throwing, so a sequencing caller can record it and move on. Deleting data-root entries keeps
 * going past individual failures and reports them together, and deleting the managed config treats
 * an already-missing file or folder as done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Docker.Core.Logging;

namespace Docker.Core.WindowsDaemon
{
    // Side-effecting operations sequenced by WindowsContainersDestroyer.
    public class WindowsContainersDestroyOperations : IWindowsContainersDestroyOperations
    {
        readonly ILogger _logger = new Logger(typeof(WindowsContainersDestroyOperations));

        public bool PathExists(string path)
        {
            return WinHCSUtils.PathExistsChecked(path);
        }

        public void CheckPath(string path)
        {
            PermissionUtils.CheckPath(path, true);
        }

        public void FixPermissions(string path)
        {
            PermissionUtils.SetAdministratorLocalSystemOnly(_logger, path);
        }

        // Removes the classic Windows daemon artifacts under root.
        public void DeleteClassicArtifacts(string root)
        {
            WinHCSUtils.DeleteWindowsDaemonArtifactsChecked(root);
        }

        // Removes every entry under root except keepPath (directories as a whole tree, files after
        // clearing read-only). Failures are collected and reported together.
        public void DeleteDataRootEntries(string root, string keepPath)
        {
            // Both sides go through GetFullPath and are compared ignoring case, so a relative or
            // differently cased keepPath still matches its entry.
            string keep = Path.GetFullPath(keepPath);
            List<Exception> problems = new List<Exception>();
            try
            {
                // A failure to enumerate root, such as a missing folder, lands in the outer catch
                // and is reported like an entry failure; entries already removed stay removed.
                foreach (string path in Directory.EnumerateFileSystemEntries(root))
                {
                    if (!string.Equals(Path.GetFullPath(path), keep, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            FileAttributes attributes = File.GetAttributes(path);
                            if ((attributes & FileAttributes.Directory) != 0)
                            {
                                WinHCSUtils.DeleteDirectoryTree(path);
                            }
                            else
                            {
                                // File.Delete refuses read-only files, so the attribute is cleared
                                // first.
                                WinHCSUtils.ClearReadOnly(path);
                                File.Delete(path);
                            }
                        }
                        catch (Exception e)
                        {
                            problems.Add(e);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                problems.Add(e);
            }

            // A single failure is rethrown as itself; several are wrapped together in one
            // AggregateException.
            if (problems.Count == 1)
            {
                throw problems[0];
            }
            if (problems.Count > 1)
            {
                throw new AggregateException("Failed to delete one or more data-root entries", problems);
            }
        }

        public void DeleteContainerdRoot(string root)
        {
            WinHCSUtils.DeleteContainerdFolderChecked(root);
        }

        public void DeleteBuildkitdRoot(string root)
        {
            // An absent buildkitd root is a no-op rather than an error.
            if (PathExists(root))
            {
                WinHCSUtils.DeleteDirectoryTree(root);
            }
        }

        public void DeleteManagedConfig(string path)
        {
            try
            {
                // File.Delete does not throw for a missing file, and the catches below also treat
                // a missing parent folder as already deleted.
                File.Delete(path);
            }
            catch (FileNotFoundException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }
        }
    }
}
