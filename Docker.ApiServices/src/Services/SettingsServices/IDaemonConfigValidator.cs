/*
 * Contract comparing current and new daemon JSON for a given engine mode, implemented by
 * DaemonConfigValidator.
 */
using Docker.Core;

namespace Docker.ApiServices.Services.SettingsServices
{
    [Core.Di.ImplementedBy(typeof(DaemonConfigValidator))]
    public interface IDaemonConfigValidator
    {
        ValidationResult Validate(string currentSettings, string newSettings, ContainerEngineMode containerEngineMode);
    }
}
