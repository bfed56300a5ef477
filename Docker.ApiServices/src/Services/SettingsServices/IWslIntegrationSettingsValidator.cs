/*
 * Checks proposed WSL integration settings against the current locked ones and returns a
 * ValidationResult.
 */
using Docker.ApiServices.Services.Resources;
using Docker.Core.Di;

namespace Docker.ApiServices.Services.SettingsServices
{
    [ImplementedBy(typeof(WslIntegrationSettingsValidator))]
    public interface IWslIntegrationSettingsValidator
    {
        ValidationResult Validate(
            LockWslIntegrationResource currentSettings,
            WslIntegrationResource newSettings);
    }
}
