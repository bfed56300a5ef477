/*
 * Contract, implemented by KubernetesDriverClient, for starting, stopping and resetting
 * Kubernetes.
 */
using Docker.Core.Di;

namespace Docker.ApiServices.Kubernetes
{
    [ImplementedBy(typeof(KubernetesDriverClient))]
    public interface IKubernetesDriverClient
    {
        void StartKubernetes();
        void StopKubernetes();
        void ResetKubernetes();
    }
}
