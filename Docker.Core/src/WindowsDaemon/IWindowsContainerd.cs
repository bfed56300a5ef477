/*
 * Contract for starting and stopping the containerd Windows service.
 */
using Docker.Core.Di;

namespace Docker.Core.WindowsDaemon
{
    [ImplementedBy(typeof(WindowsContainerd))]
    public interface IWindowsContainerd
    {
        void Start();
        void Stop();
    }
}
