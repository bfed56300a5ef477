/*
 * Makes sure the Windows service named com.docker.service is running, starting it through an
 * elevated admin command when the actions allow it. Pipe resolution returns the fixed name
 * dockerBackendV2 without contacting the service.
 */
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using Docker.Core.Logging;
using Microsoft.Management.Infrastructure;

namespace Docker.Core.BackendAPI
{
    public class BackendAPIPipeResolverWithNoVersionCheck : IBackendAPIPipeResolver
    {
        private readonly IVersion _version;
        private readonly IBackendAPIActions _backendAPIActions;
        private readonly ICmd _cmd;
        private readonly ISettingsLoader _settingsLoader;
        private readonly ILogger _logger = new Logger(typeof(BackendAPIPipeResolver));

        public BackendAPIPipeResolverWithNoVersionCheck(IVersion version, IBackendAPIActions backendAPIActions, ICmd cmd, ISettingsLoader settingsLoader)
        {
            _version = version;
            _backendAPIActions = backendAPIActions;
            _cmd = cmd;
            _settingsLoader = settingsLoader;
        }

        public void EnsureServiceIsRunning()
        {
            // Order of checks: if running, return at once; if not installed, throw
            // ServiceNotInstalledException; if manual start is not allowed, throw
            // ServiceNotRunningException; otherwise run start-service elevated, and a nonzero exit
            // code throws.
            if (!IsServiceRunning())
            {
                if (DockerServiceController == null)
                {
                    throw new ServiceNotInstalledException("Docker Desktop service is not installed");
                }

                if (!_backendAPIActions.ShouldStartServiceManually())
                {
                    throw new ServiceNotRunningException("Docker Desktop service is not running");
                }

                // Success is judged only by this exit code.
                var exitCode = _cmd.AskForElevated(Paths.DockerAdminExe, "start-service");
                if (exitCode != 0)
                {
                    throw new ServiceNotRunningException($"Unable to start Docker Desktops service: {exitCode}");
                }
            }
        }

        public Task<string> ResolvePipeAsync()
        {
            return Task.FromResult("dockerBackendV2");
        }

        /// <summary>
        /// Enumerates all installed services on every access, so each use is a fresh lookup.
        /// </summary>
        private static ServiceController DockerServiceController =>
            ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == "com.docker.service");

        private static bool IsServiceRunning()
        {
            // Any exception during the lookup counts as not running, so the caller moves on to the
            // installed check, which reads the services again outside any try.
            try
            {
                return DockerServiceController?.Status == ServiceControllerStatus.Running;
            }
            catch
            {
                return false;
            }
        }
    }
}
