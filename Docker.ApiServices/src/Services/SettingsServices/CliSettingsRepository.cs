/*
 * Reads and writes the CLI-related settings: the experimental flag held by the CLI options loader
 * and the UseCloudCli flag held in the general settings. Get marks each value as locked or
 * editable, Validate compares that snapshot with a request through the injected validator, and
 * SetAsync writes only the values that differ. A UseCloudCli change is saved, then pushed to the
 * backend client, and then announced through the mediator, in that order.
 */
using Docker.ApiServices.Services.Resources;
using Docker.Core;
using Docker.Core.BackendAPI;
using Docker.Core.Cli;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

[assembly: InternalsVisibleTo("Docker.ApiServices.Tests")]
namespace Docker.ApiServices.Services.SettingsServices
{
    public class CliSettingsRepository : ICliSettingsRepository
    {
        private readonly ICliSettingsValidator _validator;
        private readonly ICliOptionsLoader _cliOptionsLoader;

        private readonly Core.IEnterpriseConfigurationFileLoader _enterpriseConfigurationFileLoader;

        private readonly ISettingsLoader _settingsLoader;
        private readonly IBackendAPIClient _backendClient;
        private readonly IEdition _edition;
        private readonly Mediator<CliSettingsChanged> _cliSettingsMediator;

        public CliSettingsRepository(
            ICliSettingsValidator validator,
            ICliOptionsLoader cliOptionsLoader,
            Core.IEnterpriseConfigurationFileLoader enterpriseConfigurationFileLoader,
            ISettingsLoader settingsLoader,
            IBackendAPIClient backendClient,
            IEdition edition,
            Mediator<CliSettingsChanged> cliSettingsMediator)
        {
            _validator = validator;
            _cliOptionsLoader = cliOptionsLoader;

            _enterpriseConfigurationFileLoader = enterpriseConfigurationFileLoader;

            _settingsLoader = settingsLoader;
            _backendClient = backendClient;
            _edition = edition;
            _cliSettingsMediator = cliSettingsMediator;
        }

        /// <summary>
        /// Compares against a freshly built Get snapshot, so current values and lock flags are read
        /// at validation time.
        /// </summary>
        public ValidationResult Validate(CliSettingsResource settings) => _validator.Validate(Get(), settings);

        public LockCliSettingsResource Get()
        {
            CliOptions cliOptions = _cliOptionsLoader.Get();
            EnterpriseConfigurationFile enterpriseConfiguration = _enterpriseConfigurationFileLoader.Get();
            // Stays null when the enterprise configuration, its DockerCliOptions, or the
            // "experimental" key is missing, which leaves Experimental unlocked.
            Lockable<object> experimental = null;
            enterpriseConfiguration?.DockerCliOptions?.TryGetValue("experimental", out experimental);
            Core.Settings settings = _settingsLoader.Get();

            // UseCloudCli is locked whenever the edition is enterprise, whatever the configuration
            // file says, while Experimental is locked only by its enterprise configuration entry.
            return new LockCliSettingsResource
            {
                Experimental = new LockSetting<bool>(cliOptions.Experimental, experimental?.IsLocked ?? false),
                UseCloudCli = new LockSetting<bool>(settings.UseCloudCli, _edition.IsEnterprise())
            };
        }

        public async Task SetAsync(CliSettingsResource settings)
        {
            CliOptions cliOptions = _cliOptionsLoader.Get();
            // Compared with the loader's current value, so an unchanged flag leaves the CLI
            // options untouched.
            if (settings.Experimental != cliOptions.Experimental)
            {
                // The whole option dictionary is read and passed back, so the other CLI options
                // are saved along with the changed key.
                Dictionary<string, object> cliOptionDict = _cliOptionsLoader.GetAsDictionary();
                cliOptionDict["experimental"] = settings.Experimental ? "enabled" : "disabled"; // docker.exe doesn't understand a Boolean here
                _cliOptionsLoader.Save(cliOptionDict);
            }

            Core.Settings guiSettings = _settingsLoader.Get();

            if (guiSettings.UseCloudCli != settings.UseCloudCli)
            {
                // Saved locally first; if ToggleUseCloudCliAsync then throws, the saved value
                // stays and the mediator is not raised.
                _settingsLoader.SaveChanges(x => x.UseCloudCli = settings.UseCloudCli);

                await _backendClient.ToggleUseCloudCliAsync(settings.UseCloudCli);

                // Raised last, only after the backend call has completed.
                _cliSettingsMediator.Raise(new CliSettingsChanged
                {
                    UseCloudCli = settings.UseCloudCli,
                });
            }
        }

    }
}
