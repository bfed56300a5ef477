/*
 * Reads, validates and saves daemon options as raw JSON for the container engine mode last
 * published by the mediator. Get pairs that mode's JSON with the keys that the enterprise
 * configuration locks for the same mode, Validate hands that snapshot, the requested JSON and the
 * mode to the injected validator, and Set records an analytics event before saving. Every method
 * reads the mode from the mediator when it runs, so the mode in force at that moment decides which
 * options are read or written.
 */
using Docker.ApiServices.Analytics;
using Docker.ApiServices.DaemonOpts;
using Docker.ApiServices.Services.Resources;
using Docker.Core;
using Docker.Core.SettingsNew;
using System.Linq;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Docker.ApiServices.Tests")]
namespace Docker.ApiServices.Services.SettingsServices
{
    public class DaemonSettingsRepository : IDaemonSettingsRepository
    {
        private readonly IDaemonSettingsValidator _validator;
        private readonly Mediator<ContainerEngineMode> _containerEngineModeMediator;
        private readonly IAnalytics _analytics;
        private readonly IDaemonOptionsLoader _daemonOptionsLoader;
        private readonly Core.IEnterpriseConfigurationFileLoader _enterpriseConfigurationFileLoader;

        public DaemonSettingsRepository(IDaemonSettingsValidator validator,
           Core.Mediator<ContainerEngineMode> containerEngineModeMediator,
            IAnalytics analytics, IDaemonOptionsLoader daemonOptionsLoader, Core.IEnterpriseConfigurationFileLoader enterpriseConfigurationFileLoader)
        {
            _validator = validator;
            _containerEngineModeMediator = containerEngineModeMediator;
            _analytics = analytics;
            _daemonOptionsLoader = daemonOptionsLoader;
            _enterpriseConfigurationFileLoader = enterpriseConfigurationFileLoader;
        }

        /// <summary>
        /// Calls Get, so it throws DockerException just as Get does when the mode is neither Linux
        /// nor Windows.
        /// </summary>
        public ValidationResult Validate(string settings) => _validator.Validate(Get(), settings, _containerEngineModeMediator.LastValue);
        public LockDaemonSettingsResource Get()
        {
            string json =  _daemonOptionsLoader.GetAsJson(_containerEngineModeMediator.LastValue);
            // Only keys whose Lockable is present and locked count; a null value or IsLocked false
            // leaves the key editable. Example: entries debug locked and experimental unlocked
            // give Locks = ["debug"].
            string[] locks = GetEngineConfig()
                .Where(x => x.Value?.IsLocked == true)
                .Select(x => x.Key)
                .ToArray();

            return new LockDaemonSettingsResource
            {
                Json = json,
                Locks = locks
            };
        }

        public void Set(string settings)
        {
            // Used here only to compute the analytics tracking properties; the save below does not
            // go through it.
            var daemonOptionsValidator = new DaemonOptionsValidator(_containerEngineModeMediator.LastValue, _enterpriseConfigurationFileLoader);
            // track settings change
            _analytics.Track(AnalyticEvents.ActionSettingsChanged,
                daemonOptionsValidator.TrackingProperties(settings));

            // Wraps the raw string in DaemonOptions and saves it under the mode read again from
            // the mediator.
            _daemonOptionsLoader.Save(_containerEngineModeMediator.LastValue, new DaemonOptions(settings));
        }

        /// <summary>
        /// Returns an empty dictionary when there is no enterprise configuration or no section for
        /// the mode, so Get then reports no locks; any other mode throws.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, Core.Lockable<object>> GetEngineConfig()
        {
            var enterprise = _enterpriseConfigurationFileLoader.Get();
            switch (_containerEngineModeMediator.LastValue)
            {
                case ContainerEngineMode.Linux:
                    return enterprise?.LinuxVM?.DockerDaemonOptions ?? new System.Collections.Generic.Dictionary<string, Lockable<object>>();
                case ContainerEngineMode.Windows:
                    return enterprise?.Windows?.DockerDaemonOptions ?? new System.Collections.Generic.Dictionary<string, Lockable<object>>();
                default:
                    throw new DockerException("Invalid mode, must be Linux or Windows");
            }
        }
    }
}
