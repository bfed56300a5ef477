/*
 * Compares four network settings of a proposal with the current snapshot under the "Networks"
 * group. All four comparisons always run, because |= does not short-circuit, so every locked field
 * that changed is collected.
 */
using System.Collections.Generic;

namespace Docker.ApiServices.Services.SettingsServices
{
    /// <summary>
    /// Compares automatic DNS, DNS, the CIDR and the SOCKS port.
    /// </summary>
    public class NetworksSettingsValidator : INetworksSettingsValidator
    {
        public ValidationResult Validate(Resources.LockNetworkSettingsResource currentSettings, Resources.NetworkSettingsResource newSettings)
        {
            var lockedChanges = new List<string>();
            var areChanged = currentSettings.AutomaticDNS.Compare(newSettings.AutomaticDNS, lockedChanges, nameof(Resources.LockNetworkSettingsResource.AutomaticDNS));
            areChanged |= currentSettings.Dns.Compare(newSettings.Dns, lockedChanges, nameof(Resources.LockNetworkSettingsResource.Dns));
            areChanged |= currentSettings.VpnkitCIDR.Compare(newSettings.VpnkitCIDR, lockedChanges, nameof(Resources.LockNetworkSettingsResource.VpnkitCIDR));
            // The proposal's SocksProxy is checked against the snapshot's SocksPort, since both
            // hold the stored SOCKS port. A locked change is reported under the name SocksPort.
            areChanged |= currentSettings.SocksPort.Compare(newSettings.SocksProxy, lockedChanges, nameof(Resources.LockNetworkSettingsResource.SocksPort));

            return new ValidationResult(nameof(SettingsValidationResult.Networks), areChanged, lockedChanges);
        }
    }
}
