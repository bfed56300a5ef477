/*
 * Runs vpnkit.exe with an Ethernet pipe and a diagnostics pipe, the proxy and gateway-forward JSON
 * files under roaming AppData\Docker, and host, gateway and IP range values from IpHelper.
 * WriteHttpConfig writes the same http_proxy.json path that Start passes to vpnkit. DownloadLogs
 * streams the diagnostics pipe's output into a tar file and reports success as a bool instead of
 * throwing.
 */
using System;
using System.IO;
using System.IO.Pipes;
using Docker.Core;
using Docker.Core.Pipe;
using Newtonsoft.Json.Linq;

namespace Docker.ManagedProcesses
{
    public class VpnKit : IVpnKit
    {
        private readonly ILogger _logger = new Logger(typeof(VpnKit));
        private readonly ManagedProcess _process = new ManagedProcess(typeof(VpnKit), "vpnkit.exe");

        public void Start(Settings settings)
        {
            var httpConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Docker", "http_proxy.json");

            var gatewayForwardFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Docker", "gateway_forwards.json");

            var iph = new IpHelper();
            // --hosts gets an empty quoted value, and the listen backlog is fixed at 32; the four
            // IP values all come from IpHelper for the same settings.
            _process.Start("--ethernet \\\\.\\pipe\\dockerVpnkit "
                           + "--hosts \"\" "
                           + $"--http \"{httpConfigPath}\" "
                           + $"--gateway-forwards \"{gatewayForwardFilePath}\" "
                           + "--diagnostics \\\\.\\pipe\\dockerVpnKitDiagnostics "
                           + $"--host-names host.docker.internal,docker.for.win.host.internal,docker.for.win.localhost "
                           + $"--gateway-names gateway.docker.internal,docker.for.win.gateway.internal,docker.for.win.http.internal "
                           + $"--listen-backlog 32 "
                           + $"--gateway-ip {iph.VpnkitGatewayIp(settings)} "
                           + $"--host-ip {iph.VpnkitHostIp(settings)} "
                           + $"--lowest-ip {iph.VpnkitLowestIp(settings)} "
                           + $"--highest-ip {iph.VpnkitHighestIp(settings)}");
        }

        public void WriteHttpConfig(Settings settings)
        {
            var jsonConfig = new JObject();
            // With proxy mode off, the file holds an empty object {}; with it on, null overrides
            // become empty strings and both transparent port lists are empty arrays.
            if (settings.ProxyHttpMode)
            {
                jsonConfig["http"] = settings.OverrideProxyHttp ?? "";
                jsonConfig["https"] = settings.OverrideProxyHttps ?? "";
                jsonConfig["exclude"] = settings.OverrideProxyExclude ?? "";
                jsonConfig["transparent_http_ports"] = new JArray();
                jsonConfig["transparent_https_ports"] = new JArray();
            }

            // The Docker folder is not created here, so WriteAllText throws
            // DirectoryNotFoundException if it is missing.
            File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Docker", "http_proxy.json"), jsonConfig.ToString());
        }

        public bool DownloadLogs(string destinationTarFile)
        {
            try
            {
                // File.Create truncates any existing destination before the pipe is tried, so a
                // failure leaves an empty or partial file behind.
                using (var file = File.Create(destinationTarFile))
                using (var client = PipeHelper.NewClientStream("dockerVpnKitDiagnostics"))
                {
                    // A zero timeout makes Connect throw at once when the diagnostics pipe is
                    // unavailable, so the method returns false instead of waiting.
                    client.Connect(0);
                    // CopyTo reads until the server closes the pipe, streaming the whole tar into
                    // the file.
                    client.CopyTo(file);
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.Warning("Unable to download logs: " + ex.Message);
                return false;
            }
        }

        public void Stop()
        {
            _process.Stop();
        }
    }
}
