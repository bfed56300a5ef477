/*
 * Declares the proxy lifecycle: three ValueTask start variants taking settings, for a VM, a named
 * WSL distro, or a Windows named pipe optionally run as system, plus one stop.
 */
using Docker.Core;
using Docker.Core.Di;
using System.Threading.Tasks;

namespace Docker.ManagedProcesses
{
    [ImplementedBy(typeof(ApiProxy))]
    public interface IProxyProcess
    {
        ValueTask StartWithVmAsync(Settings settings);

        ValueTask StartWithWslAsync(Settings settings, string distro);

        ValueTask StartWinNamedPipeAsync(Settings settings, string daemonNamedPipe, bool runAsSystem);

        ValueTask StopAsync();
    }
}
