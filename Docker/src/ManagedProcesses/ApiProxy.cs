/*
 * Starts and stops com.docker.proxy.exe, building its command line from settings for three modes:
 * a VM backend, a WSL distro, or a Windows named pipe. Each start joins Kubernetes arguments (the
 * optional Kubernetes flag and the docker.exe path) with common arguments: optional TCP 2375
 * exposure, host, gateway and VM names and IPs, the PKI folder, and the inject-hosts switch. In
 * enterprise editions, the backend's protected Windows daemon proxy is stopped before the local
 * process starts. The named-pipe mode can instead stop the local process and hand over to that
 * protected proxy.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Docker.Core;
using Docker.Core.BackendAPI;

namespace Docker.ManagedProcesses
{
    public class ApiProxy : IProxyProcess
    {
        private readonly IDynamicPaths _dynamicPaths;
        private readonly IEnterpriseConfigurationFileLoader _enterpriseConfigurationFileLoader;
        private readonly IComponentVersions _componentVersions;
        private readonly IEdition _edition;
        private readonly IBackendAPIClient _backendAPIClient;
        private readonly ManagedProcess _process;

        public ApiProxy(
            IDynamicPaths dynamicPaths,
            IEnterpriseConfigurationFileLoader enterpriseConfigurationFileLoader,
            IComponentVersions componentVersions,
            IEdition edition,
            IBackendAPIClient backendAPIClient)
        {
            _dynamicPaths = dynamicPaths;
            _enterpriseConfigurationFileLoader = enterpriseConfigurationFileLoader;
            _componentVersions = componentVersions;
            _edition = edition;
            _backendAPIClient = backendAPIClient;
            _process = new ManagedProcess(typeof(ApiProxy), "com.docker.proxy.exe");
        }

        private string CommonArgs(Settings settings)
        {
            // When disabled this is an empty string, which string.Join still separates with
            // spaces, so the command line gains an extra space.
            var exposeTcp2375 = settings.ExposeDockerAPIOnTCP2375 ? "-exposeTcp=127.0.0.1:2375,[::1]:2375" : string.Empty;

            var iph = new IpHelper();
            var hostNames = $"-host-names host.docker.internal,docker.for.win.host.internal,docker.for.win.localhost";
            var gatewayNames = $"-gateway-names gateway.docker.internal,docker.for.win.gateway.internal,docker.for.win.http.internal";
            var vmNames = $"-vm-names vm.docker.internal,docker-for-desktop,docker-desktop,kubernetes.docker.internal";
            var hostIp = $"-host-ip {iph.VpnkitHostIp(settings)}";
            var gatewayIp = $"-gateway-ip {iph.VpnkitGatewayIp(settings)}";
            var vmIp = $"-vm-ip {iph.VpnkitLowestIp(settings)}";
            var pki = $"-pki \"{_dynamicPaths.GetPkiFolder(settings)}\"";

            // Enterprise status here comes from a new Edition built over component versions, not
            // from the injected _edition that the start methods consult.
            var editionRules = new Docker.Core.Edition(_componentVersions);
            var isEnterprise = editionRules.IsEnterprise();
            // Uses bool.ToString, so this renders as -inject-hosts=True, or -inject-hosts=False in
            // enterprise editions.
            var injectHosts = $"-inject-hosts={!isEnterprise}";

            return string.Join(" ", new[] { exposeTcp2375, hostNames, gatewayNames, vmNames, hostIp, gatewayIp, vmIp, pki, injectHosts });
        }

        private string KubernetesArgs(Settings settings)
        {
            // The flag is set only with Kubernetes enabled and Linux containers in use; when it is
            // off, the result starts with a space before -dockerExe.
            var kubernetesFlag = settings.KubernetesEnabled && !settings.UseWindowsContainers ? "-kubernetesEnabled " : "";
            var path = _dynamicPaths.GetDockerExe();
            return kubernetesFlag + " -dockerExe \"" + path + "\"";
        }

        public void Stop()
        {
            _process.Stop();
        }

        public async ValueTask StartWithVmAsync(Settings settings)
        {
            if (_edition.IsEnterprise())
            {
                await _backendAPIClient.StopWindowsDaemonProtectedProxyAsync().ConfigureAwait(false);
            }

            // Only the VM mode passes an environment, setting HOME to the user profile; the WSL
            // and pipe modes pass none.
            var env = new Dictionary<string, string>
            {
                { "HOME", Paths.FullPath(Paths.UserProfile) }
            };
            _process.Start($"{KubernetesArgs(settings)} {CommonArgs(settings)}", null, env);
        }

        public async ValueTask StartWithWslAsync(Settings settings, string distro)
        {
            if (_edition.IsEnterprise())
            {
                await _backendAPIClient.StopWindowsDaemonProtectedProxyAsync().ConfigureAwait(false);
            }

            _process.Start($"-wsl-distro {distro} {KubernetesArgs(settings)} {CommonArgs(settings)}");
        }

        public async ValueTask StartWinNamedPipeAsync(Settings settings, string daemonNamedPipe, bool runAsSystem)
        {
            // Running as SYSTEM: the local proxy is stopped first, and the backend starts the
            // protected proxy, so no local proxy process remains.
            if (runAsSystem)
            {
                _process.Stop();
                await _backendAPIClient.StartWindowsDaemonProtectedProxyAsync(settings);
            }
            else
            {
                if (_edition.IsEnterprise())
                {
                    await _backendAPIClient.StopWindowsDaemonProtectedProxyAsync().ConfigureAwait(false);
                }

                // Callers pass only the bare pipe name, and the \\.\pipe\ prefix is added here.
                _process.Start($"-daemonNamedPipe=\\\\.\\pipe\\{daemonNamedPipe} {KubernetesArgs(settings)} {CommonArgs(settings)} --windows-containers");
            }
        }

        /// <summary>
        /// Unlike Stop, this also stops the protected proxy in enterprise editions; Stop alone
        /// leaves that proxy running.
        /// </summary>
        public async ValueTask StopAsync()
        {
            if (_edition.IsEnterprise())
            {
                await _backendAPIClient.StopWindowsDaemonProtectedProxyAsync().ConfigureAwait(false);
            }

            _process.Stop();
        }
    }
}
