/*
 * Contract that compares current and new ExtensionsResource values into a ValidationResult,
 * implemented by ExtensionsSettingsValidator.
 */
using Docker.ApiServices.Services.Resources;
using Docker.Core;

namespace Docker.ApiServices.Services.SettingsServices
{
    [Core.Di.ImplementedBy(typeof(ExtensionsSettingsValidator))]
    public interface IExtensionsSettingsValidator
    {
        ValidationResult Validate(ExtensionsResource currentSettings,
            ExtensionsResource newSettings);
    }
}
