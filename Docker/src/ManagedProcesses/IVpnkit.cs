/*
 * Declares start and stop, writing HTTP config from settings, and downloading logs to a tar file
 * with a bool result.
 */
using Docker.Core;
using Docker.Core.Di;

namespace Docker.ManagedProcesses
{
    [ImplementedBy(typeof(VpnKit))]
    public interface IVpnKit
    {
        void Start(Settings settings);

        bool DownloadLogs(string destinationTarFile);

        void Stop();

        void WriteHttpConfig(Settings settings);
    }
}
