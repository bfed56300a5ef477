/*
 * Moves the container engine onto or off the WSL backend while a held "switching" notification is
 * shown. Both directions run the same sequence. If Windows containers are the last raised mode,
 * Linux mode is saved and raised. Then the engines are stopped, the backend flags are saved, and
 * the engines are started again. Enabling then sets the running status and shows the WSL
 * integration prompt. Disabling also clears the integrated distros and posts a running
 * notification. Any exception in either sequence is shown as an error notification and is not
 * rethrown.
 */
using System;
using System.Threading.Tasks;
using Docker.ApiServices.Notifications;
using Docker.ApiServices.StateMachines;
using Docker.ApiServices.UserPrompts;
using Docker.Core;

namespace Docker.ApiServices.Services.SettingsServices
{
    public class WSLBackendSwitcher : IWSLBackendSwitcher
    {
        private readonly IEngines _engines;
        private readonly IWSLIntegrationPrompt _wslIntegrationPrompt;
        private readonly IElectronWindows _electronWindows;
        private readonly ISystrayNotifications _notifications;
        private readonly Mediator<ContainerEngineMode> _containerEngineModeMediator;
        private readonly ISettingsLoader _settingsLoader;

        public WSLBackendSwitcher(IEngines engines, IWSLIntegrationPrompt wslIntegrationPrompt, IElectronWindows electronWindows, ISystrayNotifications notifications, Mediator<ContainerEngineMode> containerEngineModeMediator, ISettingsLoader settingsLoader)
        {
            _engines = engines;
            _wslIntegrationPrompt = wslIntegrationPrompt;
            _electronWindows = electronWindows;
            _notifications = notifications;
            _containerEngineModeMediator = containerEngineModeMediator;
            _settingsLoader = settingsLoader;
        }
        
        public async Task EnableAsync()
        {
            try
            {
                // The held notification is disposed when the using block exits, both normally and
                // when an exception leaves it before the catch runs.
                using (_notifications.NotifyAndHold("Docker Desktop is switching...", "Docker is enabling WSL Backend", NotificationLevel.Info, true, false)) 
                {
                    // if Windows Containers are in use, revert to Linux Containers
                    // as moving or copying images is not supported

                    if (_containerEngineModeMediator.LastValue == ContainerEngineMode.Windows)
                    {
                        // The stored flag and the mediator's mode are both switched, so the two
                        // agree on Linux before the engines stop.
                        _settingsLoader.SaveChanges(s => s.UseWindowsContainers = false);
                        _containerEngineModeMediator.Raise(ContainerEngineMode.Linux);
                    }
                    
                    // The backend flags change only while the engines are stopped, so the start
                    // below runs with the new flags.
                    await _engines.StopAsync();
                    
                    _settingsLoader.SaveChanges(s =>
                    {
                        s.WslEngineEnabled = true;
                        // SkipUpdateToWSLPrompt is set in both directions.
                        s.SkipUpdateToWSLPrompt = true;
                    });

                    await _engines.StartAsync();
                }
                
                // This status and the integration prompt are reached only if the whole switch
                // finished without an exception.
                _notifications.SetStatus("Docker is running", false);
                _wslIntegrationPrompt.Show(_electronWindows);
            }
            catch (Exception e)
            {
                _notifications.NotifyError(e, "Failed to switch to WSL backend");
            }
        }

        public async Task DisableAsync()
        {
            try
            {
                using (_notifications.NotifyAndHold("Docker Desktop is switching...", "Docker is disabling WSL Backend", NotificationLevel.Info, true, false)) 
                {
                    if (_containerEngineModeMediator.LastValue == ContainerEngineMode.Windows)
                    {
                        _settingsLoader.SaveChanges(s => s.UseWindowsContainers = false);
                        _containerEngineModeMediator.Raise(ContainerEngineMode.Linux);
                    }

                    await _engines.StopAsync();
                    _settingsLoader.SaveChanges(s =>
                    {
                        s.WslEngineEnabled = false;
                        s.SkipUpdateToWSLPrompt = true;
                        // Disabling empties the integrated distro list, so enabling again starts
                        // with no distros stored.
                        s.IntegratedWslDistros = new string[]{};
                    });
                    await _engines.StartAsync();
                }
                // Disabling posts a plain notification with an empty body rather than setting the
                // status as enabling does.
                _notifications.Notify("Docker Desktop is running","", NotificationLevel.Info, false, false);
            }
            catch (Exception e)
            {
                _notifications.NotifyError(e, "Failed to switch to Hyper-V backend");
            }
        }
    }
}
