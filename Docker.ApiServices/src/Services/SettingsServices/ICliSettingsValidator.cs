/*
 * Checks proposed CLI settings against the current locked settings and returns a ValidationResult.
 */
using Docker.ApiServices.Services.Resources;
using Docker.Core.Di;

namespace Docker.ApiServices.Services.SettingsServices
{
    [ImplementedBy(typeof(CliSettingsValidator))]
    public interface ICliSettingsValidator
    {
        ValidationResult Validate(LockCliSettingsResource currentSettings, CliSettingsResource newSettings);
    }
}
