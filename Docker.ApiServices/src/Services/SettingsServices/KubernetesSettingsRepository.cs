/*
 * Exposes three Kubernetes settings: whether Kubernetes is enabled, whether its system containers
 * are shown, and whether the CLI stack orchestrator is Kubernetes. Get reads the first two from
 * the settings store and the third from the CLI options file, and pairs each value with its own
 * enterprise lock flag. Validate compares that snapshot with a proposed resource. SetAsync saves
 * the two stored flags and rewrites the CLI options only when the orchestrator really changes. It
 * then starts or stops Kubernetes when the enabled flag changed, and restarts the engines when the
 * system-containers flag changed.
 */
using System.Threading.Tasks;
using Docker.ApiServices.Kubernetes;
using Docker.ApiServices.Services.Resources;
using Docker.ApiServices.StateMachines;
using Docker.Core;
using Docker.Core.Cli;

namespace Docker.ApiServices.Services.SettingsServices
{
    public class KubernetesSettingsRepository : IKubernetesSettingsRepository
    {
        private readonly IKubernetesSettingsValidator _validator;
        private readonly ICliOptionsLoader _cliOptionsLoader;
        private readonly IEnterpriseConfigurationFileLoader _enterpriseConfigurationFileLoader;
        private readonly ISettingsLoader _settingsLoader;
        private readonly IKubernetesDriverClient _kubernetesDriverClient;
        private readonly IEngines _engines;

        public KubernetesSettingsRepository(
            IKubernetesSettingsValidator validator,
            ICliOptionsLoader cliOptionsLoader,
            IEnterpriseConfigurationFileLoader enterpriseConfigurationFileLoader,
            ISettingsLoader settingsLoader,
            IKubernetesDriverClient kubernetesDriverClient,
            IEngines engines)
        {
            _validator = validator;
            _cliOptionsLoader = cliOptionsLoader;
            _enterpriseConfigurationFileLoader = enterpriseConfigurationFileLoader;
            _settingsLoader = settingsLoader;
            _kubernetesDriverClient = kubernetesDriverClient;
            _engines = engines;
        }

        public ValidationResult Validate(KubernetesSettingsResource settings)
        {
            return _validator.Validate(Get(), settings);
        }

        public LockKubernetesSettingsResource Get()
        {
            var settings = _settingsLoader.Get();
            var cliOptions = _cliOptionsLoader.Get();
            var enterpriseSettings = _enterpriseConfigurationFileLoader.Get();
            Lockable<object> isCliLocked = null;
            // The orchestrator lock comes from the enterprise CLI options under the
            // "stackOrchestrator" key. A missing file, section or key leaves isCliLocked null,
            // which counts as unlocked.
            enterpriseSettings?.DockerCliOptions?.TryGetValue("stackOrchestrator", out isCliLocked);

            return new LockKubernetesSettingsResource
            {
                Enabled = new LockSetting<bool>(settings.KubernetesEnabled, enterpriseSettings?.Kubernetes?.Enabled?.IsLocked == true),
                ShowSystemContainers = new LockSetting<bool>(settings.ShowKubernetesSystemContainers, enterpriseSettings?.Kubernetes?.ShowSystemContainers?.IsLocked == true),
                StackOrchestrator = new LockSetting<bool>(cliOptions.StackOrchestrator == "kubernetes", isCliLocked?.IsLocked ?? false)
            };
        }

        public async Task SetAsync(KubernetesSettingsResource settings)
        {
            // The old settings are captured before the save so the enabled and system-container
            // transitions can still be detected after the new values are written.
            var oldSettings = _settingsLoader.Get();
            var oldKubernetesEnabled = oldSettings.KubernetesEnabled;

            _settingsLoader.SaveChanges(x =>
            {
                x.KubernetesEnabled = settings.Enabled;
                x.ShowKubernetesSystemContainers = settings.ShowSystemContainers;
            });

            var cliOptions = _cliOptionsLoader.Get();
            var dict = cliOptions.GetAsDictionary();
            // The CLI options file is rewritten only when the stored value differs. A missing
            // "stackOrchestrator" key reads as "swarm".
            if (settings.StackOrchestrator && cliOptions.StackOrchestrator != "kubernetes"
                || !settings.StackOrchestrator && cliOptions.StackOrchestrator != "swarm")
            {
                // Only "kubernetes" or "swarm" is ever written. The whole dictionary is saved
                // back, so other CLI options already in it are written out unchanged.
                dict["stackOrchestrator"] = settings.StackOrchestrator ? "kubernetes" : "swarm";

                _cliOptionsLoader.Save(dict);
            }

            // Kubernetes is started or stopped only on a transition. For example, enabled true
            // before and true now calls neither StartKubernetes nor StopKubernetes.
            if (oldKubernetesEnabled && !settings.Enabled)
            {
                _kubernetesDriverClient.StopKubernetes();
            }
            else if (!oldKubernetesEnabled && settings.Enabled)
            {
                _kubernetesDriverClient.StartKubernetes();
            }
            
            // The engines are restarted only when the system-containers flag differs from the
            // value captured before the save.
            if (oldSettings.ShowKubernetesSystemContainers != settings.ShowSystemContainers)
            {
                await _engines.StartAsync();
            }
        }
    }
}
