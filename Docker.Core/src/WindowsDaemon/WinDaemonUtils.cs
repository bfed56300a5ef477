/*
 * Deletes a Docker data root on Windows. It asks the host compute service for its compute systems
 * and parses the JSON reply. For each layer folder under "containers" and "windowsfilter", it
 * terminates any runtime template system whose image path contains that layer, then destroys the
 * layer. Afterwards the remaining subfolders and the root are deleted recursively, with each
 * failure logged instead of thrown.
 */
using System;
using System.IO;
using Docker.Core.Logging;
using Microsoft.Windows.ComputeVirtualization;
using Newtonsoft.Json;

namespace Docker.Core.WindowsDaemon
{
    public static class WinDaemonUtils
    {
        private static readonly Logger _logger = new Logger(typeof(WinDaemonUtils));

        public static void DeleteDataRoot(string dataRoot)
        {
            // A missing root returns before any compute service call is made.
            if (!Directory.Exists(dataRoot))
            {
                return;
            }

            var containersFolder = Path.Combine(dataRoot, "containers");
            var windowsFilterFolder = Path.Combine(dataRoot, "windowsfilter");

            var hcs = HcsFactory.GetHcs();
            hcs.EnumerateComputeSystems("{}", out var responseString);
            var tr = new StringReader(responseString);

            var jsonSerializer = new JsonSerializer();
            // The reply string is read as a JSON array of ComputeSystem; only the three mapped
            // properties are kept.
            var systems = (ComputeSystem[])jsonSerializer.Deserialize(tr, typeof(ComputeSystem[]));

            // Layers go through ContainerStorage first, before the generic recursive delete below
            // walks the same folders.
            DeleteLayersInFolder(containersFolder, systems);
            DeleteLayersInFolder(windowsFilterFolder, systems);

            foreach (var directory in Directory.EnumerateDirectories(dataRoot))
            {
                try
                {
                    _logger.Info("deleting " + directory);
                    Directory.Delete(directory, true);
                }
                catch (Exception e)
                {
                    _logger.Error($"Failed to delete directory {directory}: {e}");
                }
            }

            try
            {
                Directory.Delete(dataRoot, true);
            }
            catch (Exception exc)
            {
                _logger.Error($"Failed to delete directory {dataRoot} : {exc}");
            }
        }

        /// <summary>
        /// The empty-string defaults keep Contains from failing when the JSON omits Id or
        /// RuntimeImagePath.
        /// </summary>
        private class ComputeSystem
        {
            [JsonProperty("IsRuntimeTemplate")] public bool IsRuntimeTemplate;

            [JsonProperty("Id")] public string Id = "";

            [JsonProperty("RuntimeImagePath")] public string RuntimeImagePath = "";
        }

        private static void DeleteLayersInFolder(string folder, ComputeSystem[] systems)
        {
            try
            {
                foreach (var layer in Directory.EnumerateDirectories(folder))
                {
                    try
                    {
                        foreach (var system in systems)
                        {
                            // This is a substring test: a system matches when its image path
                            // contains the full layer path anywhere.
                            if (system.IsRuntimeTemplate && system.RuntimeImagePath.Contains(layer))
                            {
                                _logger.Debug("removing " + system.Id);
                                var hcs = HcsFactory.GetHcs();
                                // The handle is opened, terminated and then closed, one system at
                                // a time.
                                hcs.OpenComputeSystem(system.Id, out var computeSystem);
                                hcs.TerminateComputeSystem(computeSystem, "");
                                hcs.CloseComputeSystem(computeSystem);
                            }
                        }

                        // This runs even when no system matched; an exception while terminating
                        // skips it for this layer only.
                        ContainerStorage.DestroyLayer(layer);
                    }
                    catch (Exception e)
                    {
                        _logger.Error($"Failed to delete layer {layer}: {e}");
                    }
                }
            }
            catch (DirectoryNotFoundException)
            {
                // doesn't exist - that's ok
            }
            catch (Exception e)
            {
                _logger.Error($"Failed to walk directory {folder}: {e}");
            }
        }
    }
}
