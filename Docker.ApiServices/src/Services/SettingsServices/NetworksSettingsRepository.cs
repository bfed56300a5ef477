/*
 * Reads and writes the VM network settings: DNS forwarding, the DNS server, the SOCKS proxy port
 * and the vpnkit CIDR. Get pairs each stored value with its own lock flag from the enterprise
 * LinuxVM section, and a missing section or entry counts as unlocked. Validate checks a proposal
 * against that snapshot. Set writes all four values in one save.
 */
using Docker.ApiServices.Services.Resources;
using Docker.Core;

namespace Docker.ApiServices.Services.SettingsServices
{
    public class NetworksSettingsRepository : INetworksSettingsRepository
    {
        private readonly INetworksSettingsValidator _validator;
        private readonly ISettingsLoader _settingsLoader;
        private readonly IEnterpriseConfigurationFileLoader _enterpriseConfigurationFileLoader;

        public NetworksSettingsRepository(INetworksSettingsValidator validator, ISettingsLoader settingsLoader, IEnterpriseConfigurationFileLoader enterpriseConfigurationFileLoader)
        {
            _validator = validator;
            _settingsLoader = settingsLoader;
            _enterpriseConfigurationFileLoader = enterpriseConfigurationFileLoader;
        }

        public ValidationResult Validate(NetworkSettingsResource settings)
        {
            return _validator.Validate(Get(), settings);
        }

        public LockNetworkSettingsResource Get()
        {
            var enterpriseSettings = _enterpriseConfigurationFileLoader.Get();
            var settings = _settingsLoader.Get();
            return new LockNetworkSettingsResource
            {
                AutomaticDNS = new LockSetting<bool>(settings.UseDnsForwarder, enterpriseSettings?.LinuxVM?.UseDnsForwarder?.IsLocked == true),
                Dns = new LockSetting<string>(settings.DNS, enterpriseSettings?.LinuxVM?.DNS?.IsLocked == true),
                SocksPort = new LockSetting<int>(settings.SocksProxyPort, enterpriseSettings?.LinuxVM?.SocksProxyPort?.IsLocked == true),
                VpnkitCIDR = new LockSetting<string>(settings.VpnkitCIDR, enterpriseSettings?.LinuxVM?.VpnkitCIDR?.IsLocked == true),
            };
        }

        public void Set(NetworkSettingsResource settings)
        {
            _settingsLoader.SaveChanges(x =>
            {
                x.UseDnsForwarder = settings.AutomaticDNS;
                x.DNS = settings.Dns;
                // The proposal names the port SocksProxy while the snapshot from Get names it
                // SocksPort. Both map to the stored SocksProxyPort.
                x.SocksProxyPort = settings.SocksProxy;
                x.VpnkitCIDR = settings.VpnkitCIDR;
            });
        }
    }
}
