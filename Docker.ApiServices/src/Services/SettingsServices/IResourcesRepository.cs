/*
 * Validates, reads and saves resource settings, with Get returning the locked view. Implemented by
 * ResourcesRepository.
 */
using Docker.ApiServices.Services.Resources;
using Docker.Core.Di;

namespace Docker.ApiServices.Services.SettingsServices
{
    [ImplementedBy(typeof(ResourcesRepository))]
    public interface IResourcesRepository
    {
        ValidationResult Validate(ResourcesSettingsResource settings);

        LockResourcesSettingsResource Get();

        void Set(ResourcesSettingsResource settings);
    }
}
