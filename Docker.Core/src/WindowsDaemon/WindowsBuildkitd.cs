/*
 * Registers buildkitd as a Windows service that uses containerd's named pipe as its worker, starts
 * it, and later stops and unregisters it. Start returns early if the service is already running.
 * Otherwise it clears any earlier registration, registers afresh by running the buildkitd
 * executable through Cmd, then starts the service and waits up to 30 seconds. Stop halts a service
 * that is not stopped and unregisters it, and Start reuses it for services left pending or paused.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using Docker.Core.Logging;

namespace Docker.Core.WindowsDaemon
{
    public class WindowsBuildkitd : IWindowsBuildkitd
    {
        public const string BuildkitdServiceName = "buildkitd";
        /// <summary>
        /// Named-pipe address handed to buildkitd as its containerd worker endpoint.
        /// </summary>
        private const string ContainerdWorkerAddr = "npipe:////./pipe/desktop-containerd";

        private readonly Cmd                       _cmd;
        private readonly IDynamicPaths             _dynamicPaths;

        private readonly Logger _logger = new Logger("WindowsBuildkitd");

        public WindowsBuildkitd(Cmd cmd, IDynamicPaths dynamicPaths)
        {
            _cmd = cmd;
            _dynamicPaths = dynamicPaths;
        }

        /// <summary>
        /// Queries the service list on every access and returns null when no service of that name
        /// is installed; because each read builds new controllers, the status checks below see the
        /// current state and find a service registered moments earlier.
        /// </summary>
        public ServiceController BuildkitdServiceController => ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == BuildkitdServiceName);

        public void Start()
        {
            _logger.Info("Starting Windows buildkitd service");

            var buildkitdExe = _dynamicPaths.GetBuildkitd();
            var args = $"--containerd-worker-addr \"{ContainerdWorkerAddr}\" --group docker-users --register-service --service-name {BuildkitdServiceName}";

            // An already running service is left as is, keeping whatever arguments it was
            // registered with.
            if (BuildkitdServiceController != null && BuildkitdServiceController.Status == ServiceControllerStatus.Running)
            {
                return;
            }

            // A service stuck pending or paused is stopped and unregistered first, and a stopped one
            // is unregistered, so registration starts from a clean state.
            if (BuildkitdServiceController != null && BuildkitdServiceController.Status != ServiceControllerStatus.Stopped)
            {
                Stop();
            }
            else if (BuildkitdServiceController != null && _cmd.Run(buildkitdExe, $"--unregister-service --service-name {BuildkitdServiceName}") != 0)
            {
                // An unregister failure only warns; the registration below decides whether Start
                // fails.
                _logger.Warning("Failed to unregister buildkitd Windows service");
            }

            // A nonzero result from the registration run is treated as failure.
            if (_cmd.Run(buildkitdExe, args) != 0)
            {
                throw new DockerException("Failed to register buildkitd Windows service");
            }

            // Re-queried after registration, so a zero result that still leaves no service
            // installed counts as failure.
            if (BuildkitdServiceController == null)
            {
                throw new DockerException("Failed to register buildkitd Windows service");
            }

            if (BuildkitdServiceController.Status != ServiceControllerStatus.Running)
            {
                BuildkitdServiceController.Start();
                // WaitForStatus throws System.ServiceProcess.TimeoutException once 30 seconds
                // pass, and Start lets it propagate; the check below reads a fresh controller.
                BuildkitdServiceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));

                if (BuildkitdServiceController.Status != ServiceControllerStatus.Running)
                {
                    throw new DockerException("Failed to start buildkitd Windows service");
                }
            }

            _logger.Info("Buildkitd Windows service started");
        }

        /// <summary>
        /// Does nothing when the service isn't installed, and unregisters only a service that was
        /// found not stopped, so an already stopped service stays registered.
        /// </summary>
        public void Stop()
        {
            if (BuildkitdServiceController == null)
            {
                return;
            }

            try
            {
                if (BuildkitdServiceController.Status != ServiceControllerStatus.Stopped)
                {
                    BuildkitdServiceController.Stop();
                    BuildkitdServiceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));

                    // Unregistration runs only after the wait returns, and its failure only warns.
                    if (_cmd.Run(_dynamicPaths.GetBuildkitd(), $"--unregister-service --service-name {BuildkitdServiceName}") != 0)
                    {
                        _logger.Warning("Failed to unregister buildkitd Windows service");
                    }
                }
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                // Only the stop timeout is turned into a DockerException; other exceptions pass
                // through unchanged.
                throw new DockerException("Failed to stop buildkitd Windows service");
            }
        }
    }
}
