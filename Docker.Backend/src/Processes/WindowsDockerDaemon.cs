/*
 * Runs the Windows container engine as the "docker" Windows service. Start rewrites the daemon
 * config, collects proxy variables, and copies the Linux kernel and initrd when Linux containers
 * on Windows are possible. It then registers the service from scratch: any existing registration
 * is stopped and removed, and the daemon executable registers it again with the rewritten
 * arguments. Next come event log forwarding, proxy variables written to the service's registry
 * key, and the service start. Stop reverses this and ends event log forwarding.
 */
using Docker.Core;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;

namespace Docker.Backend.Processes
{
    public class WindowsDockerDaemon : IWindowsDockerDaemon
    {
        public const string WindowsServiceName = "docker";
        /// <summary>
        /// Group passed to the daemon when the protected named pipe is used; otherwise docker-users
        /// is passed.
        /// </summary>
        private const string SystemUser = @"NT AUTHORITY\SYSTEM";

        private readonly Cmd _cmd;
        private readonly IContainerEngineHelper _containerEngineHelper;
        private readonly IDynamicPaths _dynamicPaths;
        private readonly WindowsDaemonJsonRewriter _daemonJsonRewriter;
        private readonly Logger _logger = new Logger("WindowsDaemon");

        /// <summary>
        /// Application event log watcher created by StartLogging; null while not watching.
        /// </summary>
        private EventLog _eventLog;
        /// <summary>
        /// Set on each start and used by Stop to unregister, so it holds the executable resolved by
        /// the most recent start.
        /// </summary>
        private string _winDaemonExe;

        public WindowsDockerDaemon(Cmd cmd, IContainerEngineHelper containerEngineHelper, IDynamicPaths dynamicPaths, IEdition edition)
        {
            _cmd = cmd;
            _containerEngineHelper = containerEngineHelper;
            _dynamicPaths = dynamicPaths;
            _daemonJsonRewriter = new WindowsDaemonJsonRewriter(edition);
        }

        /// <summary>
        /// Disposes any earlier watcher first, so only one subscription forwards entries.
        /// </summary>
        private void StartLogging()
        {
            StopLogging();
            _eventLog = new EventLog("Application");
            _eventLog.EntryWritten += OnEntryWritten;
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
        /// Forwards entries only from the "docker" and "DockerService" sources. Errors and failure
        /// audits are logged as errors, warnings as warnings, and everything else as info.
        /// </summary>
        private void OnEntryWritten(object sender, EntryWrittenEventArgs e)
        {
            var source = e.Entry.Source;
            if (source != WindowsServiceName && source != "DockerService")
            {
                // ignore other event entries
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
 
        public void Start(Settings settings, string daemonOptions, bool useProtectedNamedPipe)
        {
            var ddExtraArgs = _daemonJsonRewriter.RewriteOptions(daemonOptions, 
                settings, (useProtectedNamedPipe ? SystemUser : "docker-users"), useProtectedNamedPipe);

            var env = GetServiceEnv(settings);

            if (_containerEngineHelper.CanUseLCOW())
            {
                CopyLinuxkit();
            }

            TryToStartService(settings, ddExtraArgs, env);
        }

        private Dictionary<string, string> GetServiceEnv(Settings settings)
        {
            var env = new Dictionary<string, string>();

            // Proxy variables are set only in manual proxy mode; a null override becomes an empty
            // value rather than being left out.
            if (settings.ProxyHttpMode)
            {
                env["HTTP_PROXY"] = settings.OverrideProxyHttp ?? "";
                env["HTTPS_PROXY"] = settings.OverrideProxyHttps ?? "";
                env["NO_PROXY"] = settings.OverrideProxyExclude ?? "";
            }

            return env;
        }

        private void CopyLinuxkit()
        {
            Directory.CreateDirectory(Paths.LCOWImagesFolder);
            // Copies with overwrite, so each start refreshes the kernel and initrd from the
            // bundled resources.
            File.Copy(Path.Combine(Paths.ResourcesPath, "lcow-kernel"), Path.Combine(Paths.LCOWImagesFolder, "kernel"), true);
            File.Copy(Path.Combine(Paths.ResourcesPath, "lcow-initrd.img"), Path.Combine(Paths.LCOWImagesFolder, "initrd.img"), true);
        }

        public ServiceController DockerServiceController
        {
            get
            {
                // Enumerates the services on every read, so each access sees the current
                // registration and status; returns null when the service is not registered.
                return ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == WindowsServiceName);
            }
        }

        private void TryToStartService(Settings settings, string args, Dictionary<string, string> env)
        {
            _winDaemonExe = _dynamicPaths.GetWindowsDaemon(settings);

            // Stop also unregisters, so registration always starts from a clean state.
            if (DockerServiceController != null)
            {
                // service is registered, running or not
                Stop();
            }

            _cmd.Run(_winDaemonExe, "--register-service --service-name docker " + args);

            // The register command's exit code is not checked; whether the service exists
            // afterwards decides success.
            if (DockerServiceController == null)
            {
                throw new DockerException("Failed to register Docker daemon Windows service");
            }

            StartLogging();

            // Written after registration because the service key must already exist, and before
            // starting because the service picks up its environment when it starts.
            SetServiceEnvironmentInRegistry(env);

            if (DockerServiceController.Status != ServiceControllerStatus.Running)
            {
                DockerServiceController.Start();
                // Waits up to 30 seconds; the status is then read again through a freshly
                // enumerated controller.
                DockerServiceController.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 30));
                if (DockerServiceController.Status != ServiceControllerStatus.Running)
                {
                    throw new DockerException("Failed to start Docker daemon Windows service");
                }
            }
        }

        private void SetServiceEnvironmentInRegistry(Dictionary<string, string> env)
        {
            /* service is started by SCM
              * SCM does not support setting environment variable, so we need to write the environment to the registry ourselves
              * If we didn't do this, the service would be going through proxy defined in the current user setting.
              */

            if (env.Count == 0)
            {
                // An empty map leaves any existing Environment value untouched.
                return;
            }
            
            List<string> vars = new List<string>();
            foreach (KeyValuePair<string,string> kv in env)
            {
                vars.Add(kv.Key + "=" + kv.Value);
            }

            using (var dockerdKey =
                Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + WindowsServiceName, true))
            {
                if (dockerdKey == null)
                    return;

                // Stored as a multi-string of KEY=VALUE entries, such as NO_PROXY=localhost; a
                // missing service key skips the write silently.
                dockerdKey.SetValue("Environment", vars.ToArray(), RegistryValueKind.MultiString);
            }
        }

        public bool IsRunning
        {
            get
            {
                try
                {
                    // A missing service makes the controller null; the resulting exception is
                    // caught and reported as not running.
                    return DockerServiceController.Status == ServiceControllerStatus.Running;
                }
                catch
                {
                    return false;
                }
            }
        }

        public void Stop()
        {
            bool errorOccuredWhileStopping = false;
            bool serviceControllerIsWorking = true;

            // Any exception from the controller, including one caused by a missing service, marks
            // it as not working. Unregistering is then skipped, but logging still stops.
            try
            {
                if (DockerServiceController.Status != ServiceControllerStatus.Stopped)
                {
                    DockerServiceController.Stop();
                    DockerServiceController.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 30));
                    if (DockerServiceController.Status != ServiceControllerStatus.Stopped)
                    {
                        errorOccuredWhileStopping = true;
                    }
                }
            }
            catch
            {
                serviceControllerIsWorking = false;
            }

            if (errorOccuredWhileStopping)
            {
                throw new DockerException("Failed to stop Docker daemon Windows service");
            }

            // A nonzero exit code from the unregister command is treated as failure.
            if (serviceControllerIsWorking
                && _cmd.Run(_winDaemonExe, "--unregister-service --service-name docker") != 0)
            {
                throw new DockerException("Failed to unregister Docker daemon Windows service");
            }

            StopLogging();
        }
    }
}
