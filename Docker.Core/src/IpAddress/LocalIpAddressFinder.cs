/*
 * Finds a local IPv4 address as a string. It first asks the CIM root/cimv2 scope for adapter
 * configurations that have both addresses and a default gateway, takes the one with the lowest
 * connection metric, and returns its first IPv4 address. Otherwise it scans the Ethernet and Wi-Fi
 * interfaces, and returns an empty string if none has an IPv4 address.
 */
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Docker.Core.Logging;
using SimCim.Core;
using SimCim.Root.V2;

namespace Docker.Core.IpAddress
{
    public class LocalIpAddressFinder : ILocalIpAddressFinder
    {
        private readonly IInfrastructureObjectScopeProvider _scopeProvider;

        public LocalIpAddressFinder(IInfrastructureObjectScopeProvider scopeProvider)
        {
            _scopeProvider = scopeProvider;
        }

        public string FindLocalIpAddress()
        {
            using (var cimv2 = _scopeProvider.CreateRootCimV2())
            {
                // The lowest metric wins: given adapters with metrics 25 and 50, the 25 one is
                // picked.
                var adapter = cimv2.EnumerateInstances<Win32NetworkAdapterConfiguration>()
                    .Where(c => c.IPAddress != null && c.DefaultIPGateway != null)
                    .OrderBy(c => c.IPConnectionMetric)
                    .FirstOrDefault();

                if (adapter != null)
                {
                    foreach (var ip in adapter.IPAddress)
                    {
                        // Entries that don't parse are skipped; IPv6 entries parse but fail the
                        // family check.
                        if (!IPAddress.TryParse(ip, out var parsedIp)) continue;
                        if (parsedIp.AddressFamily == AddressFamily.InterNetwork)
                        {
                            return ip;
                        }
                    }
                }
            }

            // Fallback, reached when no adapter qualifies or the chosen one has no IPv4 address.
            var retval = "";
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                {
                    foreach (var ip in nic.GetIPProperties().UnicastAddresses)
                    {
                         if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            // The first IPv4 address is always taken; after that, a later address
                            // replaces it only if its interface has a gateway. So an address with
                            // a gateway followed by one without keeps the first, and of two with
                            // gateways the later one wins.
                            if (!string.IsNullOrWhiteSpace(retval) && nic.GetIPProperties().GatewayAddresses.Count() <= 0)
                            {
                                continue; // we prefer the address for the nic which has a gateway
                            }

                            retval = ip.Address.ToString();
                        }
                    }
                }
            }

            return retval;
        }
    }
}
