/*
 * Reads and writes desktop-level settings, pairing each stored value with whether it is locked.
 * Get merges the settings loader's values, configuration-file locks, the channel and Windows OS
 * info into a lock-annotated resource. Validate passes that resource and the proposed settings to
 * the validator. SetAsync saves the plain fields through the loader, then returns at most one
 * follow-up task: switching the WSL backend or starting engines.
 */
using System.Threading.Tasks;
using Docker.ApiServices.Services.Resources;
using Docker.ApiServices.StateMachines;
using Docker.Core;

namespace Docker.ApiServices.Services.SettingsServices
{
    public class DesktopSettingsRepository : IDesktopSettingsRepository
    {
        private readonly IChannel _channel;
        private readonly IDesktopSettingsValidator _validator;
        private readonly ISettingsLoader _settingsLoader;        
        private readonly IEnterpriseConfigurationFileLoader _enterpriseConfigurationFileLoader;
        private readonly IWSLBackendSwitcher _wslBackendSwitcher;
        private readonly IWindowsOsInfo _windowsOsInfo;
        private readonly IEngines _engines;

        public DesktopSettingsRepository(IChannel channel, IDesktopSettingsValidator validator, ISettingsLoader settingsLoader, 
            IEnterpriseConfigurationFileLoader enterpriseConfigurationFileLoader, IWSLBackendSwitcher wslBackendSwitcher, IWindowsOsInfo windowsOsInfo, IEngines engines)
        {
            _channel = channel;
            _validator = validator;
            _settingsLoader = settingsLoader;            
            _enterpriseConfigurationFileLoader = enterpriseConfigurationFileLoader;
            _wslBackendSwitcher = wslBackendSwitcher;
            _windowsOsInfo = windowsOsInfo;
            _engines = engines;
        }

        public ValidationResult Validate(DesktopSettingsResource settings)
        {
            return _validator.Validate(Get(), settings);
        }

        public LockDesktopSettingsResource Get()
        {
            var configurationFile = _enterpriseConfigurationFileLoader.Get();
            var settings = _settingsLoader.Get();

            // Null means the WSL setting has no explanation. The later check overwrites the
            // earlier one, so on a Home edition that also fails the WSL 2 check, the Home message
            // is the one kept.
            string reason = null;

            // WSL 2 can be supported on Windows Home, but it still requires a recent Win 10 version (for WSL 2 support).
            if (!_windowsOsInfo.CanRunWSL2)
            {
                reason = "requires Win 10 build 18362.1040+";
            }
            
            if (_windowsOsInfo.IsHome)
            {
                reason = "Windows Home can only run the WSL 2 backend";
            }

            // Comparing with == true treats a missing configuration file or a missing entry as
            // unlocked. Analytics is also locked on the public preview channel, whatever the file
            // says. BackupData and UseCredentialHelper are fixed at false and unlocked.
            // WslEngineEnabled is never locked but carries the reason text.
            return new LockDesktopSettingsResource
            {
                AutoStart = new LockSetting<bool>(settings.AutoStart, configurationFile?.AutoStart?.IsLocked == true),
                BackupData = new LockSetting<bool>(false, false),
                UseCredentialHelper = new LockSetting<bool>(false, false),
                CheckForUpdates = new LockSetting<bool>(settings.CheckForUpdates, false),
                AnalyticsEnabled = new LockSetting<bool>(settings.AnalyticsEnabled, _channel.IsPublicPreview || configurationFile?.AnalyticsEnabled?.IsLocked == true),
                ExportInsecureDaemon = new LockSetting<bool>(settings.ExposeDockerAPIOnTCP2375, configurationFile?.ExposeDockerAPIOnTCP2375?.IsLocked == true),
                WslEngineEnabled = new LockSetting<bool>(settings.WslEngineEnabled, false, reason)
            };
        }

        public Task SetAsync(DesktopSettingsResource settings)
        {
            // Captured before the save, so the transitions below compare the previous state with
            // the request.
            var oldSettings = _settingsLoader.Get();

            // WslEngineEnabled is not written here; a change to it is handed to the backend
            // switcher instead.
            _settingsLoader.SaveChanges(x =>
            {
                x.AutoStart = settings.AutoStart;                
                x.AnalyticsEnabled = settings.AnalyticsEnabled;
                x.CheckForUpdates = settings.CheckForUpdates;
                x.ExposeDockerAPIOnTCP2375 = settings.ExportInsecureDaemon;
            });

            // Only the first matching case runs, so a WSL toggle returns before the TCP check.
            // Example: WSL going from off to on while TCP exposure goes from false to true returns
            // EnableAsync only, and StartAsync is not called here.
            if (!oldSettings.WslEngineEnabled && settings.WslEngineEnabled)
            {
                return _wslBackendSwitcher.EnableAsync();
            }

            if (oldSettings.WslEngineEnabled && !settings.WslEngineEnabled)
            {
                return _wslBackendSwitcher.DisableAsync();
            }

            // TCP 2375 exposure changed with no WSL change, so the engines are started.
            if (oldSettings.ExposeDockerAPIOnTCP2375 != settings.ExportInsecureDaemon)
            {
                return _engines.StartAsync();
            }

            return Task.CompletedTask;
        }
    }
}
