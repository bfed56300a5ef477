/*
 * Reads, validates and saves WSL integration settings, with Get returning the locked view and Set
 * running synchronously.
 */
using Docker.ApiServices.Services.Resources;
using Docker.Core.Di;

namespace Docker.ApiServices.Services.SettingsServices
{
    [ImplementedBy(typeof(WslIntegrationSettingsRepository))]
    public interface IWslIntegrationSettingsRepository
    {
        LockWslIntegrationResource Get();

        ValidationResult Validate(WslIntegrationResource settings);

        void Set(WslIntegrationResource settings);
    }
}
