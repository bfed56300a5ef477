/*
 * Declares start, start for a named WSL distro, and stop, bound to VpnKitBridge.
 */
using Docker.Core.Di;

namespace Docker.ManagedProcesses
{
    [ImplementedBy(typeof(VpnKitBridge))]
    public interface IVpnKitBridge
    {
        void Start();

        void StartWsl(string distro);

        void Stop();
    }
}
