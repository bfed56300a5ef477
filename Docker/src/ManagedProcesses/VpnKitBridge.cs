/*
 * Manages two vpnkit-bridge.exe processes: a Hyper-V one listening on an address built from
 * KnownGuids.DockerVpnkitBridge, and a WSL one speaking over stdio to the named distro. Stop stops
 * both, whichever were started.
 */
using Docker.Core;

namespace Docker.ManagedProcesses
{
    public class VpnKitBridge : IVpnKitBridge
    {
        private readonly ManagedProcess _bridgeProcessHyperV = new ManagedProcess(typeof(VpnKitBridge), "vpnkit-bridge.exe");
        private readonly ManagedProcess _bridgeProcessWSL = new ManagedProcess(typeof(VpnKitBridge), "vpnkit-bridge.exe", false);

        public void Start()
        {
            _bridgeProcessHyperV.Start($"--addr listen://00000000-0000-0000-0000-000000000000/{KnownGuids.DockerVpnkitBridge} host");
        }

        public void Stop()
        {
            _bridgeProcessHyperV.Stop();
            _bridgeProcessWSL.Stop();
        }

        public void StartWsl(string distro)
        {
            _bridgeProcessWSL.Start($"--addr stdio --wsl-distro {distro} host");
        }
    }
}
