/*
 * Launches the proxy executable on behalf of a client user. Start builds a command line from the
 * daemon pipe name, the Kubernetes options and the network naming options in Settings. It builds
 * the child's environment from the current process environment, with the home, application data
 * and KUBECONFIG paths pointed at the client's profile. When an enterprise configuration is
 * loaded, its file sharing folders are passed through an environment variable with user
 * placeholders expanded.
 */
using Docker.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace Docker.Backend.Processes
{
    public class ProtectedProxyProcess : IProtectedProxyProcess
    {
        private readonly IDynamicPaths _dynamicPaths;
        private readonly IEnterpriseConfigurationFileLoader _enterpriseConfigurationFileLoader;
        private readonly ExternalProcess _process;

        /// <summary>
        /// Two-call Win32 function: with a null buffer it reports the required length in dwSize.
        /// </summary>
        [DllImport("userenv.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool GetUserProfileDirectory(IntPtr hToken, StringBuilder path, ref int dwSize);

        public ProtectedProxyProcess(
            IDynamicPaths dynamicPaths,
            IEnterpriseConfigurationFileLoader enterpriseConfigurationFileLoader)
        {
            _dynamicPaths = dynamicPaths;
            _enterpriseConfigurationFileLoader = enterpriseConfigurationFileLoader;
            _process = new ExternalProcess(typeof(ProtectedProxyProcess), "com.docker.proxy.exe", redirectErrorStreamToStandardOutput: true);
        }

        /// <summary>
        /// Joins the network flags with single spaces. The TCP 2375 flag is an empty string unless
        /// exposure is enabled, the addresses come from IpHelper for these settings, and the PKI
        /// folder is quoted so paths with spaces stay one argument.
        /// </summary>
        private string CommonArgs(Settings settings)
        {
            var exposeTCP2375CmdLine = settings.ExposeDockerAPIOnTCP2375 ? "-exposeTcp=localhost:2375" : string.Empty;

            IpHelper ipHelper = new IpHelper();
            var hostNames = "-host-names host.docker.internal,docker.for.win.host.internal,docker.for.win.localhost";
            var gatewayNames = "-gateway-names gateway.docker.internal,docker.for.win.gateway.internal,docker.for.win.http.internal";
            var vmNames = "-vm-names vm.docker.internal,docker-for-desktop,docker-desktop,kubernetes.docker.internal";
            var hostIp = $"-host-ip {ipHelper.VpnkitHostIp(settings)}";
            var gatewayIp = $"-gateway-ip {ipHelper.VpnkitGatewayIp(settings)}";
            var lowestIp = $"-vm-ip {ipHelper.VpnkitLowestIp(settings)}";
            var pki = "-pki \"" + _dynamicPaths.GetPkiFolder(settings) + "\"";
            var injectHosts = "-inject-hosts=false";

            return string.Join(" ",
                new[]
                {
                    exposeTCP2375CmdLine,
                    hostNames,
                    gatewayNames,
                    vmNames,
                    hostIp,
                    gatewayIp,
                    lowestIp,
                    pki,
                    injectHosts
                });
        }

        private string KubernetesArgs(Settings settings)
        {
            // The Kubernetes flag is sent only for Linux containers with Kubernetes enabled; the
            // quoted docker executable path is always passed.
            var kubernetesEnabled = settings.KubernetesEnabled && !settings.UseWindowsContainers ? "-kubernetesEnabled " : "";
            var dockerExe = _dynamicPaths.GetDockerExe();

            return kubernetesEnabled + " -dockerExe \"" + dockerExe + "\"";
        }

        /// <summary>
        /// Starts from a copy of the current process environment, skipping entries whose key or
        /// value is not a string, then overrides the per-user locations.
        /// </summary>
        private IDictionary<string, string> GetEnvVars(WindowsIdentity identity)
        {
            var env = new Dictionary<string, string>();

            // copy current env
            foreach (System.Collections.DictionaryEntry kv in Environment.GetEnvironmentVariables())
            {
                if (kv.Key is string key && kv.Value is string value)
                    env[key] = value;
            }

            // override some vars
            var home = GetUserProfilePath(identity.Token);
            // If the profile lookup fails, home is empty and Path.Combine leaves APPDATA and
            // LOCALAPPDATA as relative paths such as AppData\Roaming.
            env["HOME"] = home;
            env["APPDATA"] = Path.Combine(home, @"AppData\Roaming");
            env["LOCALAPPDATA"] = Path.Combine(home, @"AppData\Local");

            // Set KUBECONFIG variable if it is not already set
            // This is so when the environment is captured by the service, the NAMED_PIPE_PROTECTED process (running as user)
            // already has a valid KUBECONFIG, even if the service is running as LocalService (when KUBECONFIG is not defined)
            // If it is already defined, assume that the path is accessible in any case
            if (!env.ContainsKey("KUBECONFIG"))
            {
                env["KUBECONFIG"] = Path.Combine(home, @".kube\config");
            }

            var enterpriseSettings = _enterpriseConfigurationFileLoader.Get();
            if (enterpriseSettings != null)
            {
                env["DOCKER_DESKTOP_FILESHARING_DIRECTORIES"] = string.Join("|", enterpriseSettings.FilesharingDirectories.Value)
                    .Replace("%USERPROFILE%", home)
                    .Replace("%USERNAME%", identity.Name.Substring(identity.Name.LastIndexOf('\\') + 1));
            }
            return env;
        }

        private static string GetUserProfilePath(IntPtr hToken)
        {
            // The first call only reports the needed length, and the second fills a builder of
            // that size. On failure the error code goes to standard error and an empty string is
            // returned.
            int size = 0;
            GetUserProfileDirectory(hToken, null, ref size);
            StringBuilder path = new StringBuilder(size);
            if (!GetUserProfileDirectory(hToken, path, ref size))
            {
                Console.Error.WriteLine("Cannot retrieve profile path. Error: " + Marshal.GetLastWin32Error());
                return "";
            }
            return path.ToString();
        }

        public void Start(Settings settings, string daemonNamedPipe, WindowsIdentity clientIdentity)
        {
            // The bare pipe name is expanded to a full \\.\pipe\ path, and --windows-containers is
            // always appended after the Kubernetes and common flags.
            _process.Start($"-daemonNamedPipe=\\\\.\\pipe\\{daemonNamedPipe} {KubernetesArgs(settings)} {CommonArgs(settings)} --windows-containers",
                null,
                GetEnvVars(clientIdentity));
        }

        public void Stop()
        {
            _process.Stop();
        }
    }
}
