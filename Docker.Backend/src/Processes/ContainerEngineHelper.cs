using System;
using System.Diagnostics;
using System.IO;
using Docker.Core;

namespace Docker.Backend.Processes
{
    /// <summary>
    /// Windows build checks for the Windows containers engine, and the clean-up of a daemon that
    /// outlived its service.
    /// </summary>
    public class ContainerEngineHelper : IContainerEngineHelper
    {
        // Windows 10 1709: first build able to run Linux containers through Hyper-V isolation.
        private const int LCOWMinBuildNumber = 16299;

        // Windows 10 1803: first build whose NAT answers on localhost for published ports.
        private const int NativePortForwarderMinBuildNumber = 17134;

        private readonly IWindowsOsInfo _windowsOsInfo;
        private readonly ILogger _logger = new Logger(typeof(ContainerEngineHelper));

        public ContainerEngineHelper(IWindowsOsInfo windowsOsInfo)
        {
            _windowsOsInfo = windowsOsInfo;
        }

        /// <summary>Also needs the Linux kernel shipped in the resources folder.</summary>
        public bool CanUseLCOW()
        {
            return BuildNumber >= LCOWMinBuildNumber && File.Exists(Path.Combine(Paths.ResourcesPath, "lcow-kernel"));
        }

        public bool HasNativePortForwarder()
        {
            return BuildNumber >= NativePortForwarderMinBuildNumber;
        }

        private int BuildNumber => int.TryParse(_windowsOsInfo.BuildNumber, out var build) ? build : 0;

        /// <summary>
        /// The daemon writes its pid to docker\docker.pid beside the given machine-wide folder. A
        /// live daemon process of that pid is killed and the file removed, so that the daemon can
        /// start again.
        /// </summary>
        public void ForceKillLingeringDaemon(string commonAppData)
        {
            var pidFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(commonAppData)), "docker", "docker.pid");
            if (!File.Exists(pidFile))
            {
                return;
            }

            if (int.TryParse(File.ReadAllText(pidFile).Trim(), out var pid))
            {
                try
                {
                    using (var process = Process.GetProcessById(pid))
                    {
                        if (process.ProcessName.Equals("dockerd", StringComparison.OrdinalIgnoreCase))
                        {
                            _logger.Warning($"Killing lingering daemon (pid {pid})");
                            process.Kill();
                            process.WaitForExit(10000);
                        }
                    }
                }
                catch (ArgumentException)
                {
                    // no such process any more
                }
            }

            File.Delete(pidFile);
        }
    }
}
