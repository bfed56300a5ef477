/*
 * Checks a raw daemon settings string against the current locked settings, given the container
 * engine mode in use, and returns a ValidationResult.
 */
using Docker.ApiServices.Services.Resources;
using Docker.Core;
using Docker.Core.Di;

namespace Docker.ApiServices.Services.SettingsServices
{
    [ImplementedBy(typeof(DaemonSettingsValidator))]
    public interface IDaemonSettingsValidator
    {
        ValidationResult Validate(
            LockDaemonSettingsResource currentSettings,
            string newSettings,
            ContainerEngineMode containerEngineMode);
    }
}
