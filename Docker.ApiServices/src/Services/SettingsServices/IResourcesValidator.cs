/*
 * Checks proposed resource settings against the current locked ones and returns a
 * ValidationResult.
 */
using Docker.ApiServices.Services.Resources;
using Docker.Core.Di;

namespace Docker.ApiServices.Services.SettingsServices
{
    [ImplementedBy(typeof(ResourcesValidator))]
    public interface IResourcesValidator
    {
        ValidationResult Validate(
            LockResourcesSettingsResource currentSettings,
            ResourcesSettingsResource newSettings);
    }
}
