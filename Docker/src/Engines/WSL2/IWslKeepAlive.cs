/*
 * Declares a blocking call that keeps a named distro alive until the call exits or is cancelled.
 */
using Docker.Core.Di;
using System.Threading;

namespace Docker.Engines.WSL2
{
    [ImplementedBy(typeof(WslKeepAlive))]
    public interface IWslKeepAlive
    {
        void StartAndWaitForExit(string distroName, CancellationToken cancellationToken);
    }
}
