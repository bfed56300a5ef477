/*
 * Returns the first host network interface that has a unicast address whose string form equals ip
 * exactly, or null when none matches.
 */
using System.Linq;
using System.Net.NetworkInformation;

namespace Docker.Engines
{
    public class NetworkInterfaceHelper : INetworkInterfaceHelper
    {
        public NetworkInterface GetHostInterfaceByIp(string ip)
        {
            return NetworkInterface
                    .GetAllNetworkInterfaces()
                    .FirstOrDefault(iface => iface.GetIPProperties()?.UnicastAddresses.Any(info => info.Address.ToString() == ip) == true);
        }
    }
}
