/*
 * Declares a lookup from an IP address string to the host's matching NetworkInterface.
 */
using Docker.Core.Di;
using System.Net.NetworkInformation;

namespace Docker.Engines
{
    [ImplementedBy(typeof(NetworkInterfaceHelper))]
    public interface INetworkInterfaceHelper
    {
        NetworkInterface GetHostInterfaceByIp(string ip);
    }
}
