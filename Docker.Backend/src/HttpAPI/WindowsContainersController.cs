/*
 * Controls the Windows container daemon over HTTP under the windowscontainers prefix. Start copies
 * the user's certificates, kills any lingering daemon, and starts the daemon and then the
 * localhost forwarder; Stop tears these down in reverse order. Other endpoints delete the daemon's
 * data root, report whether it runs, and start or stop a protected proxy for the calling Windows
 * user.
 */
using System.IO;
using System.Web.Http;
using Docker.Backend.Processes;
using Docker.Core;
using Docker.Core.BackendAPI;
using Docker.Backend.Utils;
using System.Net.Http;
using System.Security.Principal;

namespace Docker.Backend.HttpAPI
{
    [RoutePrefix("windowscontainers")]
    public class WindowsContainersController : ApiController
    {
        private readonly ICertd _certd;
        private readonly IContainerEngineHelper _containerEngineHelper;
        private readonly IWindowsDockerDaemon _windowsDockerDaemon;
        private readonly IEdition _edition;
        private readonly ILocalhostForwarder _localhostForwarder;
        private readonly IProtectedProxyProcess _protectedProxy;

        public WindowsContainersController(
            ICertd certd,
            IContainerEngineHelper containerEngineHelper,
            IWindowsDockerDaemon windowsDockerDaemon,
            IEdition edition,
            ILocalhostForwarder localhostForwarder,
            IProtectedProxyProcess protectedProxy)
        {
            _certd = certd;
            _containerEngineHelper = containerEngineHelper;
            _windowsDockerDaemon = windowsDockerDaemon;
            _edition = edition;
            _localhostForwarder = localhostForwarder;
            _protectedProxy = protectedProxy;
        }

        [Route("start")]
        [HttpPost]
        public void Start([FromBody] WindowsContainerStartRequest request)
        {
            // Certificates are copied before the daemon starts; WriteCert performs each file
            // write, and an empty port separator is passed.
            _certd.Copy(request.UserCertsDirectory, Paths.WindowsDaemonCertsFolder, "", WriteCert);

            _containerEngineHelper.ForceKillLingeringDaemon(Paths.CommonApplicationData);
            // The protected named pipe is used only on the enterprise edition.
            _windowsDockerDaemon.Start(request.Settings, request.DaemonJSON, _edition.IsEnterprise());
            _localhostForwarder.Start();
        }

        [Route("stop")]
        [HttpPost]
        public void Stop()
        {
            _localhostForwarder.Stop();
            _windowsDockerDaemon.Stop();
        }

        [Route("destroy")]
        [HttpPost]
        public void Destroy([FromBody] Settings settings)
        {
            // On enterprise the data root depends on settings.VersionPack; other editions always
            // use the fixed default root.
            var dataRoot = _edition.IsEnterprise()
                ? Paths.VersionPackDataRoot(settings.VersionPack)
                : Paths.DefaultWindowsDaemonDataRoot;
            WinDaemonUtils.DeleteDataRoot(dataRoot);
        }

        [Route("is-running")]
        [HttpGet]
        public bool IsRunning()
        {
            return _windowsDockerDaemon.IsRunning;
        }

        /// <summary>
        /// Parameters come as destination then source, the reverse of File.Copy; the target folder
        /// is created and any existing file is overwritten.
        /// </summary>
        private void WriteCert(string destination, string source)
        {
            Directory.CreateDirectory(new FileInfo(destination).DirectoryName);
            File.Copy(source, destination, true);
        }

        [Route("start-protected-proxy")]
        [HttpPost]
        public void StartProtectedProxy([FromBody]Settings settings)
        {
            // The proxy is started for the caller's identity; the cast throws InvalidCastException
            // if the request user is not a WindowsIdentity.
            _protectedProxy.Start(settings, "docker_engine_windows", (WindowsIdentity)Request.GetOwinContext().Request.User.Identity);
        }

        [Route("stop-protected-proxy")]
        [HttpPost]
        public void StopProtectedProxy()
        {
            _protectedProxy.Stop();
        }
    }
}
