using Docker.Core.Di;

namespace Docker.Core.IpAddress
{
    [ImplementedBy(typeof(LocalIpAddressFinder))]
    public interface ILocalIpAddressFinder
    {
        /// <summary>
        /// The IPv4 address of this machine on its main network, or "" when there is none.
        /// </summary>
        string FindLocalIpAddress();
    }
}
