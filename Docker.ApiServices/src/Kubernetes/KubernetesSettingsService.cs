/*
 * Serves the cluster section of the settings page: it reads the repository's values and lock
 * flags, and writes changes back. SetSettings first checks the whole request against the locks. It
 * then saves the two stored flags through the settings loader, and finally updates the
 * orchestrator in the Docker config as a separate step. Changing Enabled here does not start or
 * stop the cluster; Start and Stop forward straight to the backend driver client.
 */
using System.Linq;
using Docker.ApiServices.Services;
using Docker.ApiServices.Services.Resources;
using Docker.ApiServices.Services.SettingsServices;
using Docker.Core;

namespace Docker.ApiServices.Kubernetes
{
    /// <summary>
    /// The cluster settings of the settings page, with the enterprise locks. A change to a locked
    /// setting is refused as a whole; starting and stopping are separate calls.
    /// </summary>
    public class KubernetesSettingsService : IKubernetesSettingsService
    {
        private readonly IKubernetesSettingsRepository _repository;
        private readonly ISettingsLoader _settingsLoader;
        private readonly IKubernetesState _state;
        private readonly IKubernetesDriverClient _driverClient;

        public KubernetesSettingsService(IKubernetesSettingsRepository repository, ISettingsLoader settingsLoader, IKubernetesState state, IKubernetesDriverClient driverClient)
        {
            _repository = repository;
            _settingsLoader = settingsLoader;
            _state = state;
            _driverClient = driverClient;
        }

        public KubernetesSettings GetSettings()
        {
            var current = _repository.Get();
            // Reads only the values; GetLocks reads the repository again for the lock flags.
            return new KubernetesSettings { Enabled = current.Enabled.Value, ShowSystemContainers = current.ShowSystemContainers.Value, StackOrchestrator = current.StackOrchestrator.Value };
        }

        public KubernetesSettingsLocks GetLocks()
        {
            var current = _repository.Get();
            return new KubernetesSettingsLocks { Enabled = current.Enabled.Locked, ShowSystemContainers = current.ShowSystemContainers.Locked, StackOrchestrator = current.StackOrchestrator.Locked };
        }

        /// <summary>
        /// Throws SettingsLockedException, saving nothing, when a locked setting would change.
        /// </summary>
        public void SetSettings(KubernetesSettings settings)
        {
            var validation = _repository.Validate(new KubernetesSettingsResource { Enabled = settings.Enabled, ShowSystemContainers = settings.ShowSystemContainers, StackOrchestrator = settings.StackOrchestrator });
            // A null or empty list of locked changes counts as none, so the save goes ahead.
            if (validation.LockedChanges?.Any() == true)
            {
                throw new SettingsLockedException(validation.GetLockedChanges().ToArray());
            }
            // Only Enabled and ShowSystemContainers go into the settings; StackOrchestrator is
            // written in the next step instead.
            _settingsLoader.SaveChanges(s =>
            {
                s.KubernetesEnabled = settings.Enabled;
                s.ShowKubernetesSystemContainers = settings.ShowSystemContainers;
            });
            // True maps to kubernetes and false to swarm; this runs after the save, so if it
            // throws, the saved flags stay in place.
            _state.UpdateDockerConfigOrchestrator(settings.StackOrchestrator ? "kubernetes" : "swarm");
        }

        public void Start() => _driverClient.StartKubernetes();

        public void Stop() => _driverClient.StopKubernetes();
    }
}
