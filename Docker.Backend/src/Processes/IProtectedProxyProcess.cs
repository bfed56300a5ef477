/*
 * Starts a proxy for a daemon named pipe under a client's Windows identity; Stop ends it.
 */
using System.Security.Principal;
using Docker.Core;
using Docker.Core.Di;

namespace Docker.Backend.Processes
{
    [ImplementedBy(typeof(ProtectedProxyProcess))]
    public interface IProtectedProxyProcess
    {
        void Start(Settings settings, string daemonNamedPipe, WindowsIdentity clientIdentity);

        void Stop();
    }
}
