/*
 * Contract to read, validate and save the extension flags as an ExtensionsResource;
 * ExtensionsSettingsRepository implements it.
 */
using Docker.ApiServices.Services.Resources;
using Docker.Core;

namespace Docker.ApiServices.Services.SettingsServices
{
    [Core.Di.ImplementedBy(typeof(ExtensionsSettingsRepository))]
    public interface IExtensionsSettingsRepository
    {
        ExtensionsResource Get();
        ValidationResult Validate(ExtensionsResource settings);
        void Set(ExtensionsResource settings);
    }
}
