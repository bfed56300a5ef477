/*
 * Started after the Windows daemon and stopped before it.
 */
using Docker.Core.Di;

namespace Docker.Backend.Processes
{
    [ImplementedBy(typeof(LocalhostForwarder))]
    public interface ILocalhostForwarder
    {
        void Start();

        void Stop();
    }
}
