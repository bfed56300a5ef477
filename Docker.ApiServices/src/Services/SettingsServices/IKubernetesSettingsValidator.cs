/*
 * Checks proposed Kubernetes settings against the current locked settings and returns a
 * ValidationResult.
 */
using Docker.ApiServices.Services.Resources;
using Docker.Core.Di;

namespace Docker.ApiServices.Services.SettingsServices
{
    [ImplementedBy(typeof(KubernetesSettingsValidator))]
    public interface IKubernetesSettingsValidator
    {
        ValidationResult Validate(
            LockKubernetesSettingsResource currentSettings,
            KubernetesSettingsResource newSettings);
    }
}
