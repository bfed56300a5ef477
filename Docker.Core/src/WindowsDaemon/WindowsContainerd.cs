/*
 * Registers containerd as a Windows service using a config adjusted to where the application is
 * actually installed, starts it, and later stops and unregisters it. Start first resolves the
 * executable and config path, then returns if the service is running. Otherwise it clears any
 * earlier registration, registers, starts the service and waits up to 30 seconds. The config is
 * copied and rewritten only when it names the default install folder and the application lives
 * elsewhere.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Docker.Core.Logging;

namespace Docker.Core.WindowsDaemon
{
    public class WindowsContainerd : IWindowsContainerd
    {
        public const string ContainerdServiceName = "containerd";
        /// <summary>
        /// Install root written into the shipped config; each occurrence is replaced with the
        /// actual install root.
        /// </summary>
        private const string BakedConfigDockerInstallRoot = @"C:\Program Files\Docker\Docker";

        private readonly Cmd                       _cmd;
        private readonly IDynamicPaths             _dynamicPaths;

        /// <summary>
        /// Set by Start and read only there; Stop resolves the executable path itself, so Stop
        /// works without a prior Start.
        /// </summary>
        private string _containerdExe;
        private readonly Logger _logger = new Logger("WindowsContainerd");

        public WindowsContainerd(Cmd cmd, IDynamicPaths dynamicPaths)
        {
            _cmd = cmd;
            _dynamicPaths = dynamicPaths;
        }

        /// <summary>
        /// Enumerates services on every access and returns null when no containerd service is
        /// installed, so each status read is current.
        /// </summary>
        public ServiceController ContainerdServiceController => ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == ContainerdServiceName);

        public void Start()
        {
            _logger.Info("Starting Windows containerd service for BuildKit");

            _containerdExe = _dynamicPaths.GetContainerd();
            // Runs before the running check, so even an early return may read the config and write
            // the patched copy, and a read failure throws even when the service is already
            // running.
            var configPath = GetPatchedContainerdConfigPath();
            var containerdArgs = $"-c \"{configPath}\" --register-service";

            if (ContainerdServiceController != null && ContainerdServiceController.Status == ServiceControllerStatus.Running)
            {
                return;
            }

            // A pending or paused service is stopped and unregistered through Stop, and a stopped
            // one is only unregistered, so registration starts with no service present.
            if (ContainerdServiceController != null && ContainerdServiceController.Status != ServiceControllerStatus.Stopped)
            {
                Stop();
            }
            else if (ContainerdServiceController != null)
            {
                if (_cmd.Run(_containerdExe, $"--unregister-service --service-name {ContainerdServiceName}") != 0)
                {
                    _logger.Warning("Failed to unregister containerd Windows service");
                }
            }

            if (_cmd.Run(_containerdExe, containerdArgs) != 0)
            {
                throw new DockerException("Failed to register containerd Windows service");
            }

            // Re-queried, so a successful registration run that yields no service under this name
            // still fails.
            if (ContainerdServiceController == null)
            {
                throw new DockerException("Failed to register containerd Windows service");
            }

            if (ContainerdServiceController.Status != ServiceControllerStatus.Running)
            {
                ContainerdServiceController.Start();
                // A timeout here escapes as System.ServiceProcess.TimeoutException; the check
                // below reads a fresh controller.
                ContainerdServiceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));

                if (ContainerdServiceController.Status != ServiceControllerStatus.Running)
                {
                    throw new DockerException("Failed to start containerd Windows service");
                }
            }

            _logger.Info("Containerd Windows service started");
        }

        /// <summary>
        /// Returns the path passed with -c. For example, with resources at
        /// D:\Apps\Docker\resources, the install root is D:\Apps\Docker, and C:\Program
        /// Files\Docker\Docker\bin in the config becomes D:\Apps\Docker\bin in the copy.
        /// </summary>
        private string GetPatchedContainerdConfigPath()
        {
            var sourcePath  = _dynamicPaths.GetContainerdConfig();
            // GetFullPath collapses the "..", so the install root is the parent of the resources
            // folder.
            var installRoot = Path.GetFullPath(Path.Combine(Paths.ResourcesPath, ".."));

            string source;
            try { source = File.ReadAllText(sourcePath); }
            catch (Exception ex)
            {
                // Read failures such as a missing file surface with the path, keeping the original
                // exception as inner.
                throw new DockerException($"Failed to read containerd config at {sourcePath}: {ex.Message}", ex);
            }

            // string.Replace is ordinal and case-sensitive, so differently cased spellings of the
            // default root are left unchanged.
            var patched = source.Replace(BakedConfigDockerInstallRoot, installRoot);
            if (patched == source)
            {
                // Standard install — config paths already match the running layout.
                return sourcePath;
            }

            // Fixed file name, so each start reuses the same copy.
            var patchedConfig = Path.Combine(Paths.CommonApplicationData, "containerd-config.toml");
            try
            {
                // Writes only when the copy is missing or differs, leaving an identical file
                // untouched.
                if (!File.Exists(patchedConfig) || File.ReadAllText(patchedConfig) != patched)
                {
                    File.WriteAllText(patchedConfig, patched);
                }
            }
            catch (Exception ex)
            {
                // Write failures, such as denied access to the folder, become a DockerException
                // carrying the target path.
                throw new DockerException($"Failed to write patched containerd config to {patchedConfig}: {ex.Message}", ex);
            }

            return patchedConfig;
        }

        /// <summary>
        /// Mirrors the buildkitd stop: does nothing when the service is absent, and stops and
        /// unregisters only a service that is not stopped.
        /// </summary>
        public void Stop()
        {
            if (ContainerdServiceController == null)
            {
                return;
            }

            try
            {
                if (ContainerdServiceController.Status != ServiceControllerStatus.Stopped)
                {
                    ContainerdServiceController.Stop();
                    ContainerdServiceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));

                    // Resolves the executable afresh instead of using _containerdExe, which may
                    // still be unset.
                    if (_cmd.Run(_dynamicPaths.GetContainerd(), $"--unregister-service --service-name {ContainerdServiceName}") != 0)
                    {
                        _logger.Warning("Failed to unregister containerd Windows service");
                    }
                }
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                // Only the 30-second stop timeout is converted; other exceptions propagate as
                // thrown.
                throw new DockerException("Failed to stop containerd Windows service");
            }
        }
    }
}
