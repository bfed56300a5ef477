/*
 * Validates, reads and asynchronously saves Kubernetes settings, with Get returning the locked
 * view. Implemented by KubernetesSettingsRepository.
 */
using System.Threading.Tasks;
using Docker.ApiServices.Services.Resources;
using Docker.Core.Di;

namespace Docker.ApiServices.Services.SettingsServices
{
    [ImplementedBy(typeof(KubernetesSettingsRepository))]
    public interface IKubernetesSettingsRepository
    {
        ValidationResult Validate(KubernetesSettingsResource settings);

        LockKubernetesSettingsResource Get();

        Task SetAsync(KubernetesSettingsResource settings);
    }
}
