/*
 * Exposes the VM lifecycle and its disk over HTTP under the hyperv prefix. Create, start, stop and
 * destroy delegate to IHyperV. Stop also compacts the disk through IHyperVInfrastructure, and
 * start and destroy install and remove the IHyperVGuids entries around the VM. The remaining
 * endpoints read a VHDX's maximum size and move the disk image and disk-holding subfolders to a
 * new data folder, refusing when enterprise configuration locks that location.
 */
using System.Threading.Tasks;
using System.Web.Http;
using Docker.Core;
using Docker.Core.BackendAPI;
using Docker.Core.HyperV;
using System.IO;
using Microsoft.Management.Infrastructure;
using System;
using Docker.Core.Logging;
using SimCim.Root.Virtualization.V2;
using System.Net.Http;

namespace Docker.Backend.HttpAPI
{
    [RoutePrefix("hyperv")]
    public class HyperVController : ApiController
    {
        private readonly IHyperV _hyperV;
        private readonly IHyperVGuids _hyperVGuids;
        private readonly IHyperVInfrastructure _hyperVInfrastructure;
        private readonly IDiskPathHelper _diskPathHelper;
        private readonly IEnterpriseConfigurationFileLoader _enterpriseConfigurationFileLoader;
        private readonly ILogger _logger = new Logger(typeof(HyperVController));

        public HyperVController(
            IHyperV hyperV,
            IHyperVGuids hyperVGuids,
            IHyperVInfrastructure hyperVInfrastructure,
            IDiskPathHelper diskPathHelper,
            IEnterpriseConfigurationFileLoader enterpriseConfigurationFileLoader)
        {
            _hyperV = hyperV;
            _hyperVGuids = hyperVGuids;
            _hyperVInfrastructure = hyperVInfrastructure;
            _diskPathHelper = diskPathHelper;
            _enterpriseConfigurationFileLoader = enterpriseConfigurationFileLoader;
        }


        [Route("create")]
        [HttpPost]
        public async Task CreateVMAsync([FromBody] CreateVMRequest request)
        {
            await _hyperV.CreateOrConfigureAsync(request.Settings);
        }

        [Route("start")]
        [HttpPost]
        public async Task<string> StartAsync([FromBody] Settings settings)
        {
            // GUIDs are installed before the VM starts; OWIN's CallCancelled token lets a client
            // disconnect cancel the start.
            _hyperVGuids.Install();
            await _hyperV.StartAsync(settings, Request.GetOwinContext().Request.CallCancelled);
            return _hyperV.GetVMID();
        }

        [Route("stop")]
        [HttpPost]
        public async Task StopAsync()
        {
            try
            {
                await _hyperV.StopAsync();
                // Compaction runs only after a successful stop; if StopAsync throws, the disk is
                // not compacted.
                await _hyperVInfrastructure.CompactVHDAsync(CompactVHDMode.Quick);
            }
            catch (VMInvalidStateMustRecreateException)
            {
                // VM is in an invalid state - sadly, unsalvageable following a stop command
            }
            catch (InvalidOperationException)
            {
            }
            catch (CimException ex)
            {
                // Besides the two exceptions above, only an invalid CIM namespace is swallowed;
                // any other CIM error reaches the caller.
                if (ex.NativeErrorCode != NativeErrorCode.InvalidNamespace)
                {
                    throw;
                }
            }
        }

        [Route("check-virtualization")]
        [HttpGet]
        public void CheckVirtualizationEnabled()
        {
            _hyperV.CheckHyperVState();
        }

        [Route("destroy")]
        [HttpPost]
        public async Task DestroyAsync([FromBody] DestroyVMRequest request)
        {
            await _hyperV.DestroyAsync(request.KeepDisk, request.Settings);
            // The GUIDs are removed only after DestroyAsync completes; if it throws, they stay
            // installed.
            _hyperVGuids.Remove();
        }

        [Route("vhdx-size")]
        [HttpGet]
        public long TryGetVhdxSize(string path)
        {
            // Returns -1 as a sentinel for a missing file, a missing MaxInternalSize or any
            // failure, so callers get a number rather than an exception.
            if (!File.Exists(path))
            {
                return -1;
            }

            try
            {
                // The path is validated before any disk query; a rejection throws into the catch
                // below and is logged.
                path = _diskPathHelper.GetValidatedDiskPath(path);
                var settingData = _hyperVInfrastructure.GetVhdSettingData(path);
                if (settingData.MaxInternalSize.HasValue)
                {
                    // Reports the disk's maximum internal size, not the file's current length.
                    return (long)settingData.MaxInternalSize.Value;
                }
            }
            catch (Exception e)
            {
                _logger.Error($"Failed to get {path} size: {e.Message}\n{e.StackTrace}");
            }

            return -1;
        }

        [Route("move-data-folder")]
        [HttpPost]
        public void MoveDataFolder([FromBody] MoveDataFolderRequest request)
        {
            var enterpriseSettings = _enterpriseConfigurationFileLoader.Get();
            // In the null-conditional chain, a missing configuration or section counts as
            // unlocked; only an explicit true lock blocks the move.
            if (enterpriseSettings?.LinuxVM?.DataFolder?.IsLocked == true)
            {
                throw new DockerException("Administrator has locked the DataFolder location");
            }

            // The new folder is created first so the moves have a target; only the top-level files
            // and folders of OldDir are visited.
            Directory.CreateDirectory(request.NewDir);
            foreach (var oldFilePath in Directory.EnumerateFiles(request.OldDir))
            {
                var filename = new FileInfo(oldFilePath).Name;
                if (filename != DiskPathHelper.VhdxName)
                {
                    // Only move files we care about. e.g. pid.txt and every other
                    // file is to be left alone.
                    continue;
                }

                var newFilePath = Path.Combine(request.NewDir, Path.GetFileName(oldFilePath));
                // An existing image at the destination is deleted so the move can proceed; if the
                // deletion fails, this file is skipped and the old image stays.
                if (File.Exists(newFilePath))
                {
                    try
                    {
                        File.Delete(newFilePath);
                    }
                    catch (Exception e)
                    {
                        _logger.Warning($"Error deleting file {newFilePath}: {e.Message}");
                        continue; // move the next file
                    }
                }

                // File.Move does not overwrite, hence the delete above and this recheck.
                if (!File.Exists(newFilePath))
                {
                    try
                    {
                        File.Move(oldFilePath, newFilePath);
                    }
                    catch (Exception e)
                    {
                        // Move failures are logged, not thrown, so one bad file does not stop the
                        // rest.
                        _logger.Warning($"Error moving file {oldFilePath} to {newFilePath}: {e.Message}");
                    }
                }
            }

            foreach (var oldDockerUserVolumeDir in Directory.EnumerateDirectories(request.OldDir))
            {
                // A subfolder counts as disk storage only if it directly holds a file with the
                // disk image name; nested levels are not searched.
                if (Directory.GetFiles(oldDockerUserVolumeDir, DiskPathHelper.VhdxName).Length == 0)
                {
                    // Not a Docker storage dir, ignore it
                    continue;
                }

                var newDir = Path.Combine(request.NewDir, Path.GetFileName(oldDockerUserVolumeDir));

                if (Directory.Exists(newDir))
                {
                    try
                    {
                        // This delete is non-recursive: a non-empty destination folder throws
                        // here, and that folder is then skipped.
                        Directory.Delete(newDir);
                    }
                    catch (Exception e)
                    {
                        _logger.Warning($"Error deleting folder {newDir}: {e.Message}");
                        continue; // move the next folder
                    }
                }

                if (!Directory.Exists(newDir))
                {
                    try
                    {
                        Directory.Move(oldDockerUserVolumeDir, newDir);
                    }
                    catch (Exception e)
                    {
                        _logger.Warning($"Error moving folder {oldDockerUserVolumeDir} to {newDir}: {e.Message}");
                    }
                }
            }
        }
    }
}
