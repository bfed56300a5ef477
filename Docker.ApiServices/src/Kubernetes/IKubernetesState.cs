using Docker.Core.Di;

namespace Docker.ApiServices.Kubernetes
{
    /// <summary>
    /// Delegate for OnStatusChange notifications.
    /// </summary>
    public delegate void StatusDelegate(KubernetesStatus status);
    /// <summary>
    /// Raised with the new enabled flag when Kubernetes is switched on or off.
    /// </summary>
    public delegate void ActivationDelegate(bool enabled);

    [ImplementedBy(typeof(KubernetesState))]
    public interface IKubernetesState
    {
        event StatusDelegate OnStatusChange;
        event ActivationDelegate OnActivationChange;

        void ChangeState(bool enable);
        void ResetKubernetes();
        bool IsFeatureEnabled();
        /// <summary>
        /// Reads back the status last stored by StoreCurrentState.
        /// </summary>
        KubernetesStatus GetCurrentStoredState();
        void StoreCurrentState(KubernetesStatus status);

        /// <summary>
        /// To switch Kubernetes on and off, we update "DOCKER_ORCHESTRATOR"
        /// in the Docker client configuration file
        /// </summary>
        /// <param name="orchestrator">
        /// "kubernetes" to enable and "swarm" to disable
        /// </param>
        void UpdateDockerConfigOrchestrator(string orchestrator);
    }
}
