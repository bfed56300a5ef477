/*
 * Contract for starting and stopping the buildkitd Windows service.
 */
using System.ServiceProcess;
using Docker.Core.Di;

namespace Docker.Core.WindowsDaemon
{
    [ImplementedBy(typeof(WindowsBuildkitd))]
    public interface IWindowsBuildkitd
    {
        void Start();
        void Stop();
    }
}
