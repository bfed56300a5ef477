using Docker.Core.Di;

namespace Docker.Core.DNS
{
    /// <summary>
    /// Keeps the Docker host-name entries in the Windows hosts file in line with the local IP
    /// address.
    /// </summary>
    [ImplementedBy(typeof(DnsUpdater))]
    public interface IDnsUpdater
    {
        /// <summary>
        /// Checks if the hosts file is up to date
        /// </summary>
        /// <returns>True if the hosts file needed patching</returns>
        bool UpdateHosts();

        /// <summary>
        /// Removes the entry to not leak on the LAN
        /// </summary>
        void RevertHosts();
    }
}
