/*
 * Removes a Windows daemon data root. It lists Host Compute Service systems and walks each layer
 * folder under containers and windowsfilter. For each layer it terminates runtime template systems
 * whose image path contains that folder, then destroys the layer through container storage. It
 * then deletes the remaining subfolders recursively, keeping cli-plugins, and deletes the root
 * itself only when no cli-plugins folder was found. Errors are logged rather than thrown.
 */
using Docker.Core;
using Microsoft.Windows.ComputeVirtualization;
using Newtonsoft.Json;
using System;
using System.IO;

namespace Docker.Backend.Utils
{
    public static class WinDaemonUtils
    {
        private static readonly Logger _logger = new Logger(typeof(WinDaemonUtils));

        public static void DeleteDataRoot(string dataRoot)
        {
            if (!Directory.Exists(dataRoot))
            {
                return;
            }

            string containersFolder = Path.Combine(dataRoot, "containers");
            string windowsfilterFolder = Path.Combine(dataRoot, "windowsfilter");

            // When windows container is kept as windows container, we have a hyper-v sandbox to delete
            // (there are layers in containers/ and windowsfilter/) 
            // Indeed, windows containers are hyper-V sandboxes
            string compute_system;
            // The enumeration returns JSON text, which is deserialized into the ComputeSystem
            // entries used below.
            HcsFactory.GetHcs().EnumerateComputeSystems("{}", out compute_system);

            StringReader reader = new StringReader(compute_system);
            JsonSerializer serializer = new JsonSerializer();
            ComputeSystem[] systems = (ComputeSystem[])serializer.Deserialize(reader, typeof(ComputeSystem[]));

            // Layers are destroyed through container storage first, so the recursive deletes below
            // only see what remains.
            DeleteLayersInFolder(containersFolder, systems);
            DeleteLayersInFolder(windowsfilterFolder, systems);

            bool isThereCliPlugins = false;
            // The name test ignores case. Each other subfolder is deleted on its own, so one
            // failure does not stop the rest.
            foreach (string dir in Directory.EnumerateDirectories(dataRoot))
            {
                if (string.Equals(Path.GetFileName(dir), "cli-plugins", StringComparison.InvariantCultureIgnoreCase))
                {
                    // if cli-plugins folder is there the data root has been migrated -> never delete them, 
                    // the move is definitive
                    // the reason this is here is to support downgrade
                    _logger.Info("skip deleting " + dir);
                    isThereCliPlugins = true;
                    continue;
                }
                try
                {
                    _logger.Info("deleting " + dir);
                    Directory.Delete(dir, true);
                }
                catch (Exception e)
                {
                    _logger.Error("Failed to delete directory " + dir + ": " + e.Message);
                }
            }

            if (!isThereCliPlugins)
            {
                try
                {
                    Directory.Delete(dataRoot, true);
                }
                catch (Exception e)
                {
                    _logger.Error("Failed to delete directory " + dataRoot + " : " + e.Message);
                }
            }
        }
     
        private static void DeleteLayersInFolder(string folder, ComputeSystem[] systems)
        {
            try
            {
                foreach (string dir in Directory.EnumerateDirectories(folder))
                {
                    try
                    {
                        foreach (ComputeSystem system in systems)
                        {
                            // A substring test of the folder path within the image path, so a
                            // system using a layer is terminated before that layer is destroyed.
                            if (system.IsRuntimeTemplate && system.RuntimeImagePath.Contains(dir))
                            {
                                _logger.Debug("removing " + system.Id);
                                IHcs hcs = HcsFactory.GetHcs();
                                IntPtr hComputeSystem;
                                hcs.OpenComputeSystem(system.Id, out hComputeSystem);
                                hcs.TerminateComputeSystem(hComputeSystem, "");
                                hcs.CloseComputeSystem(hComputeSystem);
                            }
                        }

                        // Runs even when no system matched; an error here or during termination is
                        // logged and the next layer is tried.
                        ContainerStorage.DestroyLayer(dir);
                    }
                    catch (Exception e)
                    {
                        _logger.Error("Failed to delete layer " + dir + ": " + e.Message);
                    }
                }
            }
            catch (DirectoryNotFoundException)
            {
            }
            catch (Exception e)
            {
                _logger.Error("Failed to walk directory " + folder + ": " + e.Message);
            }
        }
        /// <summary>
        /// JSON shape of one compute system entry; the initial values apply when a property is
        /// absent.
        /// </summary>
        private class ComputeSystem
        {
            [JsonProperty("Id")]
            public string Id = "";

            [JsonProperty("IsRuntimeTemplate")]
            public bool IsRuntimeTemplate = false;

            [JsonProperty("RuntimeImagePath")]
            public string RuntimeImagePath = "";
        }
    }
}
