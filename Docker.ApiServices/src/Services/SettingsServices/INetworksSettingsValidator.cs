/*
 * Checks proposed network settings against the current locked ones and reports a ValidationResult.
 */
using Docker.ApiServices.Services.Resources;
using Docker.Core.Di;

namespace Docker.ApiServices.Services.SettingsServices
{
    [ImplementedBy(typeof(NetworksSettingsValidator))]
    public interface INetworksSettingsValidator
    {
        ValidationResult Validate(
            LockNetworkSettingsResource currentSettings,
            NetworkSettingsResource newSettings);
    }
}
