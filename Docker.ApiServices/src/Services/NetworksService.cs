/*
 * Reports network settings by loading the current settings, splitting the stored Hyper-V CIDR
 * string into a subnet address and prefix size, and converting that size into a mask string
 * through the IP helper.
 */
using Docker.Core;

namespace Docker.ApiServices.Services
{
    public class NetworksService
    {
        private readonly IpHelper _ipHelper;
        private readonly ISettingsLoader _settingsLoader;

        public NetworksService(IpHelper ipHelper, ISettingsLoader settingsLoader)
        {
            _ipHelper = ipHelper;
            _settingsLoader = settingsLoader;
        }

        public NetworksSettings Get()
        {
            var settings = _settingsLoader.Get();
            var (subnetAddress, maskSize) = _ipHelper.ConvertCIDR(settings.HyperVCIDR);

            return new NetworksSettings
            {
                DNS = settings.DNS,
                SubnetAddress = subnetAddress,
                SubnetMask = _ipHelper.GetMaskFromSize(maskSize)
            };
        }
    }

    /// <summary>
    /// Result returned by Get, carrying the subnet as an address plus a separate mask rather than
    /// as one CIDR string.
    /// </summary>
    public class NetworksSettings
    {
        public string SubnetAddress { get; set; }
        public string SubnetMask { get; set; }
        public string DNS { get; set; }
    }
}
