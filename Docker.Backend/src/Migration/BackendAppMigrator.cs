/*
 * Moves data left in an earlier layout into the current one. Migrate moves the "pki" folder from
 * the Docker folder under the machine-wide application data directory into
 * Paths.CommonApplicationData. MigrateDiskPath is called separately: it finds an existing VM disk,
 * renames it to the standard disk name, and reports the folder to use as the VM data folder.
 * Neither method throws; failures are logged as warnings.
 */
using System;
using System.IO;
using Docker.Core;

namespace Docker.Backend.Migration
{
    public class BackendAppMigrator : IBackendAppMigrator
    {
        private readonly IDefaultVHDLocationProvider _vhdLocationProvider;
        private readonly IDiskPathHelper _diskPathHelper;

        /// <summary>
        /// Source root for folder moves: the machine-wide application data folder with "Docker"
        /// appended, recomputed on each read.
        /// </summary>
        public static string OldCommonApplicationData
        { 
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Docker");
            }
        }

        public BackendAppMigrator(IDefaultVHDLocationProvider vhdLocationProvider, IDiskPathHelper diskPathHelper)
        {
            _vhdLocationProvider = vhdLocationProvider;
            _diskPathHelper = diskPathHelper;
        }
      
        private readonly ILogger _logger = new Logger(typeof(BackendAppMigrator));

        /// <summary>
        /// Moves application data only; disk path migration is done by callers through
        /// MigrateDiskPath.
        /// </summary>
        public void Migrate()
        {
            MigrateApplicationData();
        }

        /// <summary>
        /// Returns the VM data folder: the default data folder when no disk exists, the disk's own
        /// folder when one does, or null if any step throws.
        /// </summary>
        public string MigrateDiskPath(string diskPath)
        {
            try
            {
                string oldPath = diskPath;
                // An empty path falls back to the Hyper-V default disk folder combined with the
                // older disk file name.
                if (string.IsNullOrEmpty(oldPath))
                {
                    var diskLocation = _vhdLocationProvider.GetDefaultVirtualHardDiskPath();
                    oldPath = Paths.FullPath(diskLocation, "MobyLinuxVM.vhdx");
                }

                if (!File.Exists(oldPath))
                {
                    _logger.Info($"disk not found at {oldPath}, setting dataFolder to {Paths.DefaultVmDataFolder}");
                    return Paths.DefaultVmDataFolder;
                }

                oldPath = _diskPathHelper.GetValidatedDiskPath(oldPath);
                string dataFolder = Path.GetDirectoryName(oldPath);
                _logger.Info($"Disk found at {oldPath}. Using {dataFolder} as dataFolder");

                var diskName = Path.GetFileName(oldPath);

                // A disk with another name is renamed in its own folder, so D:\VMs\old.vhdx
                // becomes D:\VMs\ plus VhdxName. If that target already exists, the old file is
                // left as it is and the folder is still returned.
                if (!diskName.Equals(DiskPathHelper.VhdxName))
                {
                    _logger.Info($"Old diskName was not default ({diskName}). Renaming disk");

                    Paths.EnsureDirectoryIsCreated(dataFolder);
                    string newPath = Path.Combine(dataFolder, DiskPathHelper.VhdxName);
                    if (!File.Exists(newPath))
                    {
                        File.Move(oldPath, newPath);
                    }
                }

                return dataFolder;
            }
            catch (Exception e)
            {
                _logger.Warning($"Could not migrate disk path {diskPath}: {e.Message}");
                return null;
            }
        }

        private void MigrateApplicationData()
        {
            // A folder moves only when its target is absent, so existing data in the new location
            // is never overwritten and repeated runs do nothing.
            var foldersToMigrate = new string[] { "pki" };

            foreach (var subdir in foldersToMigrate)
            {
                string source = Path.Combine(OldCommonApplicationData, subdir);
                string target = Path.Combine(Paths.CommonApplicationData, subdir);
                if (Directory.Exists(source) && !Directory.Exists(target))
                {
                    try
                    {
                        Directory.Move(source, target);
                    }
                    catch (Exception e)
                    {
                        _logger.Warning($"Could not migrate folder {subdir}: {e.Message}");
                    }
                }
            }
        }
    }
}
