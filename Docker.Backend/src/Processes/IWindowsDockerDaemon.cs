/*
 * Starts the Windows daemon with settings, options and a protected-pipe flag, stops it, and
 * reports whether it runs.
 */
using Docker.Core;
using Docker.Core.Di;

namespace Docker.Backend.Processes
{
    [ImplementedBy(typeof(WindowsDockerDaemon))]
    public interface IWindowsDockerDaemon
    {
        void Start(Settings settings, string daemonOptions, bool useProtectedNamedPipe);

        void Stop();

        bool IsRunning { get; }
    }
}
