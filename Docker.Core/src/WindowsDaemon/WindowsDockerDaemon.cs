/*
 * Runs the Windows Docker daemon as the Windows service "docker" and removes its on-disk
 * artifacts. Start rewrites the daemon options, builds proxy and containerd environment variables,
 * then re-registers the service by running the daemon executable with --register-service, stores
 * the variables in the service's registry Environment value, mirrors matching Application event
 * log entries into the logger and starts the service. Stop waits up to two minutes for the service
 * to stop and then unregisters it; _winDaemonExe and _eventLog carry state from start to stop.
 * WinHCSUtils deletes data roots and containerd folders: for layer folders it terminates Host
 * Compute Service runtime templates that use a layer, destroys the layer, and collects failures
 * into an AggregateException that the best-effort entry points log before deleting what remains
 * folder by folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Docker.Core.Logging;
using Newtonsoft.Json;

namespace Docker.Core.WindowsDaemon
{
    public class WindowsDockerDaemon : IWindowsDockerDaemon
    {
        public const string WindowsServiceName = "docker";
        /// <summary>
        /// Stop treats a nonzero return from Run as failure, while registration ignores the return
        /// value and checks that the service exists instead.
        /// </summary>
        private readonly Cmd _cmd;
        private readonly Logger _logger = new Logger("WindowsDaemon");
        private readonly WindowsDaemonJsonRewriter _daemonJsonRewriter;
        private const string SystemUser = @"NT AUTHORITY\SYSTEM";
        private readonly IDynamicPaths _dynamicPaths;
        /// <summary>
        /// Live subscription to the Application log; StartLogging replaces it and StopLogging
        /// disposes it, so at most one exists per instance.
        /// </summary>
        private EventLog _eventLog;
        /// <summary>
        /// Path captured by the last start; Stop prefers it so the executable that registered the
        /// service is the one that unregisters it, and asks the dynamic paths only when no start
        /// happened in this instance.
        /// </summary>
        private string _winDaemonExe;

        public WindowsDockerDaemon(Cmd cmd, IDynamicPaths dynamicPaths)
        {
            _cmd = cmd;
            _dynamicPaths = dynamicPaths;
            _daemonJsonRewriter = new WindowsDaemonJsonRewriter();
        }

        /// <summary>
        /// Enumerates all services on every read, so a null result means the service is not
        /// registered and each access reflects the current state.
        /// </summary>
        public ServiceController DockerServiceController
        {
            get { return ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == WindowsServiceName); }
        }

        public void Start(string daemonOptions, bool useContainerdSnapshotter, int overrideWindowsDockerdPort, string overrideProxyExclude, string profilePath, bool adminLocked)
        {
            var options = _daemonJsonRewriter.RewriteOptions(daemonOptions, useContainerdSnapshotter, adminLocked);
            var env = GetServiceEnv(useContainerdSnapshotter, overrideWindowsDockerdPort, overrideProxyExclude);

            TryToStartService(options, env);
        }

        /// <summary>
        /// When the service is not registered the controller is null and reading Status throws; the
        /// catch turns that, like any other failure, into false.
        /// </summary>
        public bool IsRunning {
            get
            {
                try
                {
                    return DockerServiceController.Status == ServiceControllerStatus.Running;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// A service that is not registered is a no-op; one that is already stopped is still
        /// unregistered, and a failed unregistration throws a DockerException that is not remapped.
        /// </summary>
        public void Stop()
        {
            var serviceController = DockerServiceController;
            if (serviceController == null)
            {
                return;
            }

            try
            {
                if (serviceController.Status != ServiceControllerStatus.Stopped)
                {
                    serviceController.Stop();
                    // After StopTimeout this throws System.ServiceProcess.TimeoutException, which
                    // the catch below turns into a DockerException.
                    serviceController.WaitForStatus(ServiceControllerStatus.Stopped, StopTimeout);
                }

                // Mirroring ends before unregistration; TryToStartService starts it again only
                // after a fresh registration succeeds.
                StopLogging();
                var winDaemonExe = _winDaemonExe ?? _dynamicPaths.GetWindowsDaemon();
                if (_cmd.Run(winDaemonExe, "--unregister-service --service-name docker") != 0)
                {
                    throw new DockerException("Failed to unregister Docker daemon Windows service");
                }
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                throw new DockerException("Failed to stop Docker daemon Windows service");
            }
        }

        private static readonly TimeSpan StopTimeout = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Calling StopLogging first means a repeated start never leaves two subscriptions that
        /// would log every entry twice.
        /// </summary>
        private void StartLogging()
        {
            StopLogging();
            _eventLog = new EventLog("Application");
            _eventLog.EntryWritten += OnEntryWritten;
            // EntryWritten fires only after EnableRaisingEvents is set, so the handler is attached
            // first.
            _eventLog.EnableRaisingEvents = true;
        }

        private void StopLogging()
        {
            if (_eventLog != null)
            {
                _eventLog.Dispose();
                _eventLog = null;
            }
        }

        /// <summary>
        /// Keeps only entries whose source is "docker" or "DockerService" and maps their type to a
        /// log level: Error and FailureAudit to Error, Warning to Warning, everything else to Info.
        /// </summary>
        private void OnEntryWritten(object sender, EntryWrittenEventArgs e)
        {
            if (e.Entry.Source != WindowsServiceName && e.Entry.Source != @"DockerService")
            {
                return;
            }
            switch (e.Entry.EntryType)
            {
                case EventLogEntryType.Error:
                case EventLogEntryType.FailureAudit:
                    _logger.Error(e.Entry.Message);
                    break;
                case EventLogEntryType.Warning:
                    _logger.Warning(e.Entry.Message);
                    break;
                default:
                    _logger.Info(e.Entry.Message);
                    break;
            }   
        }

        public Dictionary<string, string> GetServiceEnv(bool useContainerdSnapshotter, int overrideWindowsDockerdPort, string overrideProxyExclude)
        {
            var env = new Dictionary<string, string>();
            if (overrideWindowsDockerdPort > 0)
            {
                env["HTTP_PROXY"] = string.Format("http://127.0.0.1:{0}", overrideWindowsDockerdPort);
                env["HTTPS_PROXY"] = string.Format("http://127.0.0.1:{0}", overrideWindowsDockerdPort);
                env["NO_PROXY"] = overrideProxyExclude ?? "";
            }

            if (useContainerdSnapshotter)
            {
                env["DOCKER_CONTAINERD_ROOT"] = System.IO.Path.Combine(Paths.DefaultContainerdFolder, "root");
            }
            return env;
        }

        /// <summary>
        /// The command line is fixed when the service is registered, so a registered service has to be
        /// stopped and unregistered before it is registered again with the new executable and args.
        /// </summary>
        private void TryToStartService(string args, Dictionary<string, string> env)
        {
            _logger.Info("trying to start Windows dockerd with args=" + args + " and env=" +
                         string.Join(" ", env.Select(a => a.Key + ": " + a.Value)));
            // Resolved on every start and cached so a later Stop unregisters with the same
            // executable.
            _winDaemonExe = _dynamicPaths.GetWindowsDaemon();
            if (DockerServiceController != null)
            {
                // We need to unregister and register again to ensure the service command is up-to-date with the proper executable path
                Stop();
            }
            // The exit code is not checked; success is judged by whether the service now exists.
            _cmd.Run(_winDaemonExe, "--register-service --service-name docker " + args);
            if (DockerServiceController == null)
            {
                throw new DockerException("Failed to register Docker daemon Windows service");
            }
            // Mirroring begins before the service is started so entries written during startup are
            // captured.
            StartLogging();
            // Written after registration, because the method silently does nothing while the
            // service key is missing, and before the start so the starting process receives the
            // variables.
            SetServiceEnvironmentInRegistry(env);
            // A service already running after registration is left alone; otherwise it gets 30
            // seconds, and WaitForStatus throws System.ServiceProcess.TimeoutException itself when
            // that passes.
            if (DockerServiceController.Status != ServiceControllerStatus.Running)
            {
                DockerServiceController.Start();
                DockerServiceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                if (DockerServiceController.Status != ServiceControllerStatus.Running)
                {
                    throw new DockerException("Failed to start Docker daemon Windows service");
                }
            }
        }

        /// <summary>
        /// Each pair becomes one KEY=VALUE string in a multi-string value, so {"NO_PROXY":
        /// "localhost"} is stored as ["NO_PROXY=localhost"]. A missing service key is skipped
        /// silently, and an empty dictionary deletes the value without failing when it is already
        /// absent.
        /// </summary>
        private void SetServiceEnvironmentInRegistry(Dictionary<string, string> env)
        {
            var envValues = new List<string>();
            foreach (var envValue in env)
            {
                envValues.Add(envValue.Key + "=" + envValue.Value);
            }

            using (var serviceRegistry = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\docker", true))
            {
                if (serviceRegistry == null)
                {
                    return;
                }

                if (envValues.Count == 0)
                {
                    serviceRegistry.DeleteValue("Environment", throwOnMissingValue: false);
                }
                else
                {
                    serviceRegistry.SetValue("Environment", envValues.ToArray(), Microsoft.Win32.RegistryValueKind.MultiString);
                }
            }
        }
    }

    public static class WinHCSUtils
    {
        private static readonly Core.Logging.Logger _logger = new Core.Logging.Logger(typeof(WinHCSUtils));

        /// <summary>
        /// The checked deletion runs first so layers are destroyed through container storage; its
        /// failures are only logged, and the best-effort pass then removes whatever is left.
        /// </summary>
        public static void DeleteWindowsDaemonDataRoot(string dataRoot)
        {
            if (!Directory.Exists(dataRoot))
            {
                return;
            }

            try
            {
                DeleteWindowsDaemonArtifactsChecked(dataRoot);
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to delete Windows daemon artifacts in {dataRoot}: {ex}");
            }

            DeleteFolderBestEffort(dataRoot);
        }

        /// <summary>
        /// No existence check is needed here because the checked deletion returns early for a
        /// missing root and the best-effort pass does too.
        /// </summary>
        public static void DeleteContainerdFolder(string containerdRoot)
        {
            try
            {
                DeleteContainerdFolderChecked(containerdRoot);
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to delete containerd layers in {containerdRoot}: {ex}");
            }

            DeleteFolderBestEffort(containerdRoot);
        }

        /// <summary>
        /// Each top-level subfolder is deleted on its own so one that cannot be removed does not
        /// stop the others; the final delete of the root fails, and is logged, if anything remains.
        /// </summary>
        private static void DeleteFolderBestEffort(string root)
        {
            if (!Directory.Exists(root))
            {
                return;
            }
            // delete branches one by one so that if we don't have delete rights to one of the subfolder (i.e. containerd), the rest are deleted
            foreach (var directory in Directory.EnumerateDirectories(root))
            {
                try
                {
                    _logger.Info("deleting " + directory);
                    Directory.Delete(directory, recursive: true);
                }
                catch (Exception ex)
                {
                    _logger.Error($"Failed to delete directory {directory}: {ex}");
                }
            }

            try
            {
                Directory.Delete(root, recursive: true);
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to delete directory {root} : {ex}");
            }
        }

        /// <summary>
        /// Compute systems are enumerated lazily, on the first layer folder that is actually
        /// processed, and the captured array is reused for later folders. A data root with no layer
        /// folders never queries HCS, and if the enumeration throws, systems stays null and the
        /// next folder tries again.
        /// </summary>
        public static void DeleteWindowsDaemonArtifactsChecked(string dataRoot)
        {
            ComputeSystem[] systems = null;
            DeleteWindowsDaemonArtifactsChecked(dataRoot, folder => DeleteLayersInFolderChecked(folder, systems ?? (systems = GetComputeSystemsChecked())));
        }

        internal static void DeleteWindowsDaemonArtifactsChecked(string dataRoot, Action<string> deleteLayersInFolder)
        {
            if (!PathExistsChecked(dataRoot))
            {
                return;
            }

            // containers and windowsfilter hold layers and go through the layer delegate, image
            // and buildkit are plain trees, and containerd may hold snapshot layers under two
            // possible roots.
            var artifactFolders = new[]
            {
                ("containers", deleteLayersInFolder),
                ("windowsfilter", deleteLayersInFolder),
                ("image", folder => DeleteDirectoryTree(folder)),
                ("buildkit", folder => DeleteDirectoryTree(folder)),
                ("containerd", folder => DeleteDataRootContainerdChecked(folder, deleteLayersInFolder))
            };

            var failures = new List<Exception>();
            // Every folder is attempted even after an earlier one fails; all failures are thrown
            // together once the loop ends.
            foreach (var (name, delete) in artifactFolders)
            {
                var folder = Path.Combine(dataRoot, name);
                try
                {
                    if (PathExistsChecked(folder))
                    {
                        delete(folder);
                    }
                }
                catch (Exception ex)
                {
                    failures.Add(new DockerException($"Failed to delete Windows daemon artifact '{folder}': {DescribeFailure(ex)}", ex));
                }
            }

            if (failures.Count > 0)
            {
                throw new AggregateException("Failed to delete Windows daemon artifacts", failures);
            }
        }

        /// <summary>
        /// Snapshots are looked for under the folder itself and under its daemon subfolder, for
        /// example dataRoot\containerd\io.containerd.snapshotter.v1.windows\snapshots and
        /// dataRoot\containerd\daemon\io.containerd.snapshotter.v1.windows\snapshots. If a layer
        /// deletion throws, the tree delete is skipped and the exception reaches the artifact loop.
        /// </summary>
        private static void DeleteDataRootContainerdChecked(string folder, Action<string> deleteLayersInFolder)
        {
            var snapshotFolders = new[]
            {
                folder,
                Path.Combine(folder, "daemon")
            };
            foreach (var candidate in snapshotFolders)
            {
                var snapshotFolder = Path.Combine(candidate, "io.containerd.snapshotter.v1.windows", "snapshots");
                if (PathExistsChecked(snapshotFolder))
                {
                    deleteLayersInFolder(snapshotFolder);
                }
            }

            DeleteDirectoryTree(folder);
        }

        /// <summary>
        /// Recurses through nested AggregateExceptions and joins the leaf messages with "; ", so a
        /// layer failure inside a folder failure reads as a flat list; an aggregate with no inner
        /// exceptions falls back to its own message.
        /// </summary>
        public static string DescribeFailure(Exception ex)
        {
            if (ex is AggregateException aggregate && aggregate.InnerExceptions.Count > 0)
            {
                return string.Join("; ", aggregate.InnerExceptions.Select(DescribeFailure));
            }
            return ex.Message;
        }

        public static void DeleteContainerdFolderChecked(string containerdRoot)
        {
            if (!PathExistsChecked(containerdRoot))
            {
                return;
            }

            // Unlike the data-root case, the snapshots live under an extra "root" folder, matching
            // the DOCKER_CONTAINERD_ROOT that GetServiceEnv sets, and compute systems are
            // enumerated eagerly only when this folder exists.
            var snapshotFolder = Path.Combine(containerdRoot, "root", "io.containerd.snapshotter.v1.windows", "snapshots");
            if (PathExistsChecked(snapshotFolder))
            {
                DeleteLayersInFolderChecked(snapshotFolder, GetComputeSystemsChecked());
            }

            DeleteDirectoryTree(containerdRoot);
        }

        /// <summary>
        /// Shape of each JSON entry returned by EnumerateComputeSystems; only these three
        /// properties are read.
        /// </summary>
        private class ComputeSystem
        {
            [JsonProperty("Id")]
            public string Id = "";

            [JsonProperty("RuntimeImagePath")]
            public string RuntimeImagePath = "";

            [JsonProperty("IsRuntimeTemplate")]
            public bool IsRuntimeTemplate;
        }

        /// <summary>
        /// Read-only attributes are cleared first because Directory.Delete refuses to remove
        /// read-only entries.
        /// </summary>
        internal static void DeleteDirectoryTree(string path)
        {
            ClearReadOnly(path);
            Directory.Delete(path, recursive: true);
        }

        /// <summary>
        /// Reparse points are neither changed nor descended into, so clearing never reaches through
        /// a link into its target; every other directory is walked recursively.
        /// </summary>
        internal static void ClearReadOnly(string path)
        {
            var attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                return;
            }

            if ((attributes & FileAttributes.ReadOnly) != 0)
            {
                File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
            }

            if ((attributes & FileAttributes.Directory) != 0)
            {
                foreach (var child in Directory.EnumerateFileSystemEntries(path))
                {
                    ClearReadOnly(child);
                }
            }
        }

        private static ComputeSystem[] GetComputeSystemsChecked()
        {
            var hcs = Microsoft.Windows.ComputeVirtualization.HcsFactory.GetHcs();
            // The "{}" query is an empty JSON filter, and the returned JSON array is deserialized
            // into ComputeSystem entries.
            hcs.EnumerateComputeSystems("{}", out var systemsJson);
            using var stringReader = new StringReader(systemsJson);
            return (ComputeSystem[])new JsonSerializer().Deserialize(stringReader, typeof(ComputeSystem[]));
        }

        /// <summary>
        /// Only not-found exceptions mean false; other errors such as denied access propagate, so
        /// callers fail instead of silently skipping a path. It works for both files and
        /// directories.
        /// </summary>
        internal static bool PathExistsChecked(string path)
        {
            try
            {
                File.GetAttributes(path);
                return true;
            }
            catch (FileNotFoundException)
            {
                return false;
            }
            catch (DirectoryNotFoundException)
            {
                return false;
            }
        }
        private static void DeleteLayersInFolderChecked(string folder, ComputeSystem[] systems)
        {
            // Compute systems still using a layer are terminated before the layer is destroyed, so
            // none still holds it.
            DeleteLayersInFolderChecked(folder, layer =>
            {
                TerminateComputeSystemsUsingLayer(layer, systems);
                DestroyLayer(layer);
            });
        }

        /// <summary>
        /// Each immediate subdirectory is treated as one layer and every layer is attempted. The
        /// folder itself is deleted only when all of them succeeded; otherwise the collected
        /// failures are thrown and the folder stays in place.
        /// </summary>
        internal static void DeleteLayersInFolderChecked(string folder, Action<string> deleteLayer)
        {
            if (!PathExistsChecked(folder))
            {
                return;
            }

            var failures = new List<Exception>();
            foreach (var layer in Directory.EnumerateDirectories(folder))
            {
                try
                {
                    deleteLayer(layer);
                }
                catch (Exception ex)
                {
                    failures.Add(new DockerException($"Failed to delete layer '{layer}': {DescribeFailure(ex)}", ex));
                }
            }

            if (failures.Count > 0)
            {
                throw new AggregateException($"Failed to delete layers in '{folder}'", failures);
            }

            if (PathExistsChecked(folder))
            {
                DeleteDirectoryTree(folder);
            }
        }

        private static void TerminateComputeSystemsUsingLayer(string layer, ComputeSystem[] systems)
        {
            // For the layer C:\data\windowsfilter\abc the marker is "\windowsfilter\abc\". A
            // RuntimeImagePath of C:\data\windowsfilter\abc\UtilityVM becomes "...\abc\UtilityVM\"
            // and contains it, while a path under "\abcd\" does not, thanks to the trailing
            // separator.
            var layerMarker = "\\" + Path.GetFileName(Path.GetDirectoryName(layer)) + "\\" + Path.GetFileName(layer) + "\\";
            foreach (var system in systems)
            {
                // Only runtime templates are terminated, and the path match ignores case.
                if (system.IsRuntimeTemplate && system.RuntimeImagePath != null
                                             && (system.RuntimeImagePath.TrimEnd('\\') + "\\").IndexOf(
                                                 layerMarker, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _logger.Debug("removing " + system.Id);
                    TerminateComputeSystem(system.Id);
                }
            }
        }

        /// <summary>
        /// The callback signals on either of the two notification types it checks. The wait happens
        /// only when TerminateComputeSystem returns true and is limited to 30 seconds; the callback
        /// is unregistered and the handle closed even when termination throws.
        /// </summary>
        private static void TerminateComputeSystem(string id)
        {
            var hcs = Microsoft.Windows.ComputeVirtualization.HcsFactory.GetHcs();
            hcs.OpenComputeSystem(id, out var handle);
            try
            {
                using (var exited = new System.Threading.ManualResetEventSlim())
                {
                    Microsoft.Windows.ComputeVirtualization.NotificationCallback callback = (type, _, _, _) =>
                    {
                        if (type == 0x00000001 || type == 0x01000000)
                        {
                            exited.Set();
                        }
                    };
                    hcs.RegisterComputeSystemCallback(handle, callback, IntPtr.Zero, out var notificationHandle);
                    try
                    {
                        var terminating = hcs.TerminateComputeSystem(handle, "");
                        if (terminating && !exited.Wait(TimeSpan.FromSeconds(30)))
                        {
                            throw new DockerException("Timed out terminating compute system " + id);
                        }
                    }
                    finally
                    {
                        hcs.UnregisterComputeSystemCallback(notificationHandle);
                        // The delegate is handed to native code, so it is kept reachable until
                        // after it has been unregistered.
                        GC.KeepAlive(callback);
                    }
                }
            }
            finally
            {
                hcs.CloseComputeSystem(handle);
            }
        }

        private static void DestroyLayer(string layer)
        {
            var path = Path.GetFullPath(layer);
            try
            {
                Microsoft.Windows.ComputeVirtualization.ContainerStorage.DestroyLayer(path);
            }
            catch (Exception ex)
            {
                // The HRESULT is shown as eight uppercase hex digits of its unsigned value, for
                // example -1 becomes 0xFFFFFFFF.
                throw new DockerException($"Failed to destroy Windows container layer '{path}' " +
                                          $"(HRESULT 0x{(uint)ex.HResult:X8})", ex);
            }
        }
    }
}
