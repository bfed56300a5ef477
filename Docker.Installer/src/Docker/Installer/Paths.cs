/*
 * Central catalogue of the folders and file paths the installer uses, all built from Windows
 * special folders. The getters for the roaming Docker, roaming Docker Desktop and local Docker
 * folders create the folder on every read. Any path derived from them, such as the settings files
 * or HostLogDir, therefore also ensures its base folder exists, while program-data and install
 * paths are only computed. File paths go through FullPath to get an absolute, normalised form, and
 * IsRoot and IsUnder compare paths case-insensitively after the same normalisation.
 */
using System;
using System.IO;

namespace Docker.Installer
{
    public static class Paths
    {
        /// <summary>
        /// Machine-wide default install folder, Program Files\Docker\Docker; computed only, not
        /// created.
        /// </summary>
        public static string DefaultAdminInstallationPath {
            get {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "Docker", "Docker");
            }
        }

        /// <summary>
        /// Per-user default install folder under the local application data Programs folder;
        /// computed only, not created.
        /// </summary>
        public static string DefaultPerUserInstallationPath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Programs",
                    "DockerDesktop");
            }
        }

        public static string LocalRoamingApplicationData
        {
            get
            {
                // Creates the roaming Docker folder as a side effect of every read, so callers can
                // write files there right away.
                return EnsureDirectoryIsCreated(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Docker"));
            }
        }

        public static string LocalRoamingElectronData
        {
            get
            {
                return EnsureDirectoryIsCreated(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Docker Desktop"));
            }
        }

        /// <summary>
        /// Application data that will be removed when the installer removes Docker data.
        /// That is all unless the file is in <see cref="RoamingApplicationDataKeptOnUninstall"/>.
        /// </summary>
        public static string LocalApplicationData
        {
            get
            {
                return EnsureDirectoryIsCreated(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Docker"));
            }
        }

        /// <summary>
        /// Same program-data root as CommonApplicationData, but the Docker subfolder rather than
        /// DockerDesktop; neither is created here.
        /// </summary>
        public static string DefaultWindowsDaemonDataRoot =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Docker");

        public static string CommonApplicationData
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "DockerDesktop");
            }
        }

        public static string HostLogDir
        {
            get
            {
                // Only the local Docker folder is created by this read; the log\host subfolders
                // are not.
                return Path.Combine(LocalApplicationData, "log", "host");
            }
        }

        public static string SettingsStoreJson
        {
            get
            {
                return FullPath(LocalRoamingApplicationData, "settings-store.json");
            }
        }

        public static string SettingsJson
        {
            get
            {
                return FullPath(LocalRoamingApplicationData, "settings.json");
            }
        }

        public static string FlagsJson
        {
            get
            {
                return FullPath(LocalRoamingApplicationData, "flags.json");
            }
        }

        public static string InstallSettingsJson
        {
            get
            {
                // Machine-wide install settings live under program data, while
                // PerUserInstallSettingsJson uses the same file name under the roaming Docker
                // folder.
                return FullPath(CommonApplicationData, "install-settings.json");
            }
        }

        public static string PerUserInstallSettingsJson
        {
            get
            {
                return FullPath(LocalRoamingApplicationData, "install-settings.json");
            }
        }

        public static string AdminSettingsJson
        {
            get
            {
                return FullPath(CommonApplicationData, "admin-settings.json");
            }
        }

        public static string RegistryJson
        {
            get
            {
                return FullPath(CommonApplicationData, "registry.json");
            }
        }

        /// <summary>
        /// Path to the update state (shared by both admin and per-user installations)
        /// Stored at admin-cli time by the admin installation if present, else by the per-user cli
        /// </summary>
        public static string UpdateStateJson => FullPath(CommonApplicationData, "update-state.json");

        /// <summary>
        /// Path to the user-specific update state.
        /// Stored by the per-user cli instead of UpdateStateJson if an admin installation is detected.
        /// </summary>
        public static string PerUserUpdateStateJson => FullPath(LocalRoamingApplicationData, "update-state.json");

        public static string MigrationStateJson => FullPath(CommonApplicationData, "migration-state.json");

        /// <summary>
        /// DirectoryInfo.Create does nothing when the folder already exists, so repeated reads of
        /// the getters above do not fail.
        /// </summary>
        private static string EnsureDirectoryIsCreated(string directoryPath)
        {
            new DirectoryInfo(directoryPath).Create();
            return directoryPath;
        }

        /// <summary>
        /// Path.Combine restarts at any later rooted argument, and GetFullPath resolves . and ..
        /// segments into an absolute path.
        /// </summary>
        private static string FullPath(params string[] args)
        {
            return Path.GetFullPath(Path.Combine(args));
        }

        /// <summary>
        /// Trims separators from both the path and its root before comparing. For example, C:\
        /// becomes C: and its root C:\ also becomes C:, so the result is true, while C:\Users stays
        /// C:\Users against C: and gives false.
        /// </summary>
        public static bool IsRoot(string path)
        {
            // Normalize both paths to full paths
            string fullPath = Path.GetFullPath(path);
            
            // Ensure no trailing slash for comparison
            fullPath = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string rootPath = Path.GetPathRoot(fullPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            
            return string.Equals(fullPath, rootPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A path counts as under itself. Otherwise the parent must be followed by a separator, so
        /// C:\Docker\bin is under C:\Docker but C:\DockerX is not. A drive-root parent C:\
        /// normalises to C:, and C: plus a separator still matches C:\anything.
        /// </summary>
        public static bool IsUnder(string path, string parent)
        {
            var fullPath = Normalize(path);
            var fullParent = Normalize(parent);
            return String.Equals(fullPath, fullParent, StringComparison.OrdinalIgnoreCase) ||
                   fullPath.StartsWith(fullParent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        private static string Normalize(string path)
        {
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Bare file names rather than paths, read together with LocalApplicationData's description
        /// of what uninstall removes.
        /// </summary>
        public static readonly string[] RoamingApplicationDataKeptOnUninstall =
            {
                ".trackid",
                "features-overrides.json",
            };
    }
}
