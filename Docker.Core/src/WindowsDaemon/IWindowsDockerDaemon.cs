/*
 * Exposes a daemon's running state plus Start and Stop; Start takes every setting as a parameter,
 * including port and proxy-exclude overrides and an admin-lock flag.
 */
using Docker.Core.Di;

namespace Docker.Core.WindowsDaemon
{
    [ImplementedBy(typeof(WindowsDockerDaemon))]
    public interface IWindowsDockerDaemon
    {
        bool IsRunning { get; }
        void Start(string daemonOptions, bool useContainerdSnapshotter, int overrideWindowsDockerdPort, string overrideProxyExclude, string profilePath, bool adminLocked);
        void Stop();
    }
}
