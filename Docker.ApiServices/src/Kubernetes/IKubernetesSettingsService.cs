/*
 * Contract for reading Kubernetes settings and their locks, saving new settings, and starting or
 * stopping the service.
 */
using Docker.Core.Di;

namespace Docker.ApiServices.Kubernetes
{
    [ImplementedBy(typeof(KubernetesSettingsService))]
    public interface IKubernetesSettingsService
    {
        KubernetesSettingsLocks GetLocks();
        KubernetesSettings GetSettings();
        void SetSettings(KubernetesSettings settings);
        void Start();
        void Stop();
    }
}
