/*
 * Validates, reads and saves network settings, with Get returning the locked view and Set running
 * synchronously.
 */
using Docker.ApiServices.Services.Resources;
using Docker.Core.Di;

namespace Docker.ApiServices.Services.SettingsServices
{
    [ImplementedBy(typeof(NetworksSettingsRepository))]
    public interface INetworksSettingsRepository
    {
        ValidationResult Validate(NetworkSettingsResource settings);

        LockNetworkSettingsResource Get();

        void Set(NetworkSettingsResource settings);
    }
}
