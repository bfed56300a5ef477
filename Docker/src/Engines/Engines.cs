/*
 * Coordinates three container engines (Linux in a Hyper-V VM, Linux on WSL 2, and Windows
 * containers), each wrapped in its own EngineStateMachine that posts to one shared state-change
 * sink. The active machine is picked from the mediator's last container engine mode and the
 * WslEngineEnabled setting. Start, stop, restart and destroy act on that machine unless a caller
 * asks for all engines or for specific ones. Before starting or switching, pending transitions are
 * awaited. An engine that is already running then only gets its proxy reattached; any other engine
 * is started. Reset and data removal destroy engines while a tray notification is held, then run
 * StartAsync again.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Threading.Tasks;
using Docker.ApiServices;
using Docker.ApiServices.Analytics;
using Docker.ApiServices.Notifications;
using Docker.ApiServices.StateMachines;
using Docker.ApiServices.UserPrompts;
using Docker.ApiServices.VersionPacks;
using Docker.ApiServices.WSL2;
using Docker.Core;
using Docker.Core.BackendAPI;
using Docker.Core.Backend;
using Docker.Core.Features;
using Docker.ManagedProcesses;
using Docker.Engines.WSL2;

namespace Docker.Engines
{
    public class Engines : IEngines
    {
        /// <summary>
        /// The three machines are built once in the constructor. GetActiveStateMachine only chooses
        /// among them, so every start, stop and destroy path here uses these same instances.
        /// </summary>
        private readonly EngineStateMachine _hyperVStateMachine;
        private readonly EngineStateMachine _wslStateMachine;
        private readonly EngineStateMachine _windowsContainersStateMachine;
        private readonly ITrackedSettingsLoader _settingsLoader;
        private readonly IVersionPacksHelper _versionPackHelper;
        /// <summary>
        /// LastValue is read as the current engine mode. Within this class, only SwitchDaemonAsync
        /// raises a new value, and only after the switch has succeeded.
        /// </summary>
        private readonly Mediator<ContainerEngineMode> _containerEngineModeMediator;
        private readonly ITutorialShower _tutorial;
        private readonly IAnalytics _analytics;
        private readonly IDynamicPaths _dynamicPaths;
        private readonly ISystrayNotifications _systrayNotifications;
        private readonly IProxyProcess _proxy;
        private readonly IBackendAPIClient _backendAPIClient;
        private readonly IEngineStateChangeSink _stateChangeSink;
        private readonly UpdateToWSL2 _updateToWSL2;
        private readonly ILogger _logger = new Logger(typeof(Engines));

        public Engines(ILinuxHyperVEngine hyperVEngine, ILinuxWSL2Engine wslEngine, IWindowsContainersEngine windowsContainersEngine, ITrackedSettingsLoader settingsLoader, IVersionPacksHelper versionPackHelper, Mediator<ContainerEngineMode> containerEngineModeMediator, ITutorialShower tutorial, IAnalytics analytics, IDynamicPaths dynamicPaths, ISystrayNotifications systrayNotifications, IProxyProcess proxy, IBackendAPIClient backendAPIClient, IEngineStateChangeSink stateChangeSink, UpdateToWSL2 updateToWSL2)
        {
            _hyperVStateMachine = new EngineStateMachine(hyperVEngine, stateChangeSink);
            _wslStateMachine = new EngineStateMachine(wslEngine, stateChangeSink);
            _windowsContainersStateMachine = new EngineStateMachine(windowsContainersEngine, stateChangeSink);
            _settingsLoader = settingsLoader;
            _versionPackHelper = versionPackHelper;
            _containerEngineModeMediator = containerEngineModeMediator;
            _tutorial = tutorial;
            _analytics = analytics;
            _dynamicPaths = dynamicPaths;
            _systrayNotifications = systrayNotifications;
            _proxy = proxy;
            _backendAPIClient = backendAPIClient;
            _stateChangeSink = stateChangeSink;
            _updateToWSL2 = updateToWSL2;
        }

        /// <summary>
        /// Set from outside after construction and read only when StartAsync shows the tutorial; if
        /// it was never set, the tutorial receives null.
        /// </summary>
        public IElectronWindows ElectronWindows { private get; set; }

        /// <summary>
        /// Windows mode maps to the Windows containers machine whatever the WSL flag says. Any
        /// other mode maps to WSL 2 when enabled and to Hyper-V otherwise, for example Posix with
        /// wsl2Enabled false gives the Hyper-V machine.
        /// </summary>
        private IEngineStateMachine GetActiveStateMachine(ContainerEngineMode mode, bool wsl2Enabled)
        {
            if (mode == ContainerEngineMode.Windows)
                return _windowsContainersStateMachine;

            return wsl2Enabled ? (IEngineStateMachine)_wslStateMachine : _hyperVStateMachine;
        }

        /// <summary>
        /// Verifies version packs, tells the backend which pack and cloud CLI choice to use, then
        /// brings up the active engine. Every exception is logged and swallowed, so callers such as
        /// ResetToDefaultAsync and RemoveDataAsync never see a start failure from here.
        /// </summary>
        public async Task StartAsync()
        {
            try
            {
                _logger.Debug("Starting");
                DateTime startTime = DateTime.UtcNow;
                var settings = _settingsLoader.Get();
                // Throws when no pack exists, which skips the rest of startup through the catch
                // below.
                CheckVersionPack();
                await _backendAPIClient.EnableVersionPackAsync(_versionPackHelper.GetEnabledVersionPack().Manifest.Name, settings);
                await _backendAPIClient.ToggleUseCloudCliAsync(settings.UseCloudCli);
                IEngineStateMachine engine = GetActiveStateMachine(_containerEngineModeMediator.LastValue, settings.WslEngineEnabled);
                // The prompt returns the machine to use from here on, which may be the WSL 2
                // machine in place of the one chosen above.
                engine = await _updateToWSL2.PromptForUpdateIfNeededAsync(engine, _wslStateMachine);
                await WaitCurrentTransitionsAsync(engine);
                // A running engine is not started again; its proxy is restarted and its current
                // state is posted again, so listeners see the running state.
                if (engine.CurrentState is RunningState)
                {
                    await engine.StartProxyAsync();
                    _stateChangeSink.Post(engine, engine.CurrentState);
                }
                else
                {
                    await engine.StartAsync();
                }

                // The tutorial is shown only when it was never displayed and Windows containers
                // are off. The saved flag makes later starts skip it.
                bool shouldDisplayTutorial = !settings.DisplayedTutorial && !settings.UseWindowsContainers;
                if (shouldDisplayTutorial)
                {
                    _tutorial.Show(ElectronWindows);
                    _analytics.Track(AnalyticEvents.TutorialOpen);
                    _settingsLoader.SaveChanges(a => a.DisplayedTutorial = true);
                }

                _logger.Debug($"Start took {DateTime.UtcNow.Subtract(startTime)}");
            }
            catch (Exception ex)
            {
                _logger.Error("Start failed with " + ex.Message + "\n" + ex.StackTrace + ")");
            }
        }

        /// <summary>
        /// With allEngines true, all three machines are stopped in turn: Windows containers, then
        /// Hyper-V, then WSL 2. Otherwise only the machine chosen from the current mode and WSL
        /// flag is stopped. The proxy is stopped after the engines in both cases, and exceptions
        /// are logged, not rethrown.
        /// </summary>
        public async Task StopAsync(bool allEngines = false)
        {
            try
            {
                _logger.Debug("Stopping");
                if (allEngines)
                {
                    await _windowsContainersStateMachine.StopAsync();
                    await _hyperVStateMachine.StopAsync();
                    await _wslStateMachine.StopAsync();
                }
                else
                {
                    IEngineStateMachine engine = GetActiveStateMachine(_containerEngineModeMediator.LastValue, _settingsLoader.Get().WslEngineEnabled);
                    await engine.StopAsync();
                }

                await _proxy.StopAsync();
            }
            catch (Exception ex)
            {
                _logger.Error("Stop failed with " + ex.Message + "\n" + ex.StackTrace + ")");
            }
        }

        /// <summary>
        /// Each config deletion has its own try, so a missing or locked file does not stop the
        /// rest. All three engines are then destroyed and the settings file is reset. Failures from
        /// destroy or reset show a tray error and are rethrown; start failures are absorbed inside
        /// StartAsync.
        /// </summary>
        public async Task ResetToDefaultAsync()
        {
            _analytics.Track(AnalyticEvents.ResetSettingsAllData);

            try
            {
                using (_systrayNotifications.NotifyAndHold("Docker Desktop is resetting to default...",
                                                         "This may take some time",
                                                         NotificationLevel.Info))
                {
                    try
                    {
                        // The PKI folder path is derived from the current settings, so it is
                        // computed before ResetSettingsFile replaces them.
                        Directory.Delete(_dynamicPaths.GetPkiFolder(_settingsLoader.Get()), true);
                    }
                    catch
                    {
                        // ignored
                    }

                    try
                    {
                        File.Delete(Paths.LinuxDaemonConfigFile);
                    }
                    catch
                    {
                        // ignored
                    }

                    try
                    {
                        File.Delete(Paths.WindowsDaemonConfigFile);
                    }
                    catch
                    {
                        // ignored
                    }

                    try
                    {
                        File.Delete(Paths.LastStartLinuxDaemonConfigFile);
                    }
                    catch
                    {
                        // ignored
                    }

                    try
                    {
                        File.Delete(Paths.LastStartWindowsDaemonConfigFile);
                    }
                    catch
                    {
                        // ignored
                    }

                    try
                    {
                        File.Delete(Paths.DockerClientConfigFile);
                    }
                    catch
                    {
                        // ignored
                    }

                    await _hyperVStateMachine.DestroyAsync();
                    await _windowsContainersStateMachine.DestroyAsync();
                    await _wslStateMachine.DestroyAsync();

                    // The reset runs after all destroys, so the StartAsync below reads default
                    // settings.
                    _settingsLoader.ResetSettingsFile();
                }

                // Runs after the using block has released the held notification.
                await StartAsync();
            }
            catch (Exception e)
            {
                _systrayNotifications.NotifyError(e, "Failed to reset to default");
                throw;
            }
        }

        /// <summary>
        /// Each flag independently selects one engine to destroy. With all three false, nothing is
        /// destroyed but StartAsync still runs.
        /// </summary>
        public async Task RemoveDataAsync(bool removeHyperVData, bool removeWSL2Data, bool removeWindowsContainersData)
        {
            _analytics.Track(AnalyticEvents.ResetSettingsRemoveData);

            try
            {
                using (_systrayNotifications.NotifyAndHold("Docker Desktop is cleaning up data...", "This may take some time",
                                                         NotificationLevel.Info))
                {
                    if (removeHyperVData)
                        await _hyperVStateMachine.DestroyAsync();

                    if (removeWindowsContainersData)
                        await _windowsContainersStateMachine.DestroyAsync();

                    if (removeWSL2Data)
                        await _wslStateMachine.DestroyAsync();
                }

                await StartAsync();
            }
            catch (Exception e)
            {
                _systrayNotifications.NotifyError(e, "Failed to cleanup data");
                throw;
            }
        }

        /// <summary>
        /// The caller supplies the mode, while the WSL choice still comes from current settings.
        /// Stop comes before destroy, and with no try block any failure reaches the caller.
        /// </summary>
        public async Task StopAndDestroyAsync(ContainerEngineMode mode, bool keepDisk)
        {
            IEngineStateMachine engine = GetActiveStateMachine(mode, _settingsLoader.Get().WslEngineEnabled);
            await engine.StopAsync();
            await engine.DestroyAsync(keepDisk);
        }

        /// <summary>
        /// With previousSettings null this is a plain restart: it is tracked as a daemon restart
        /// and the engine is stopped and started. Otherwise a changed data folder or a smaller disk
        /// makes the engine be destroyed and started, and a smaller disk also discards the volume.
        /// Example: DiskSizeMiB going from 64000 to 32000 gives recreate true and
        /// keepVolumeOnRecreate false, while 64000 to 80000 with the same folder gives a plain stop
        /// and start.
        /// </summary>
        public async Task RestartAsync(Settings previousSettings = null)
        {
            try
            {
                using (_systrayNotifications.NotifyAndHold("Docker Desktop is restarting...",
                                                         "This may take some time",
                                                         NotificationLevel.Info))
                {
                    Settings settings = _settingsLoader.Get();
                    bool recreate = false;
                    bool keepVolumeOnRecreate = true;
                    bool moveDataFolder = false;
                    string moveFrom = "";
                    string moveTo = "";

                    if (previousSettings == null)
                    {
                        _analytics.Track(AnalyticEvents.ContainerDaemonRestarted);
                    }
                    else
                    {
                        if (!previousSettings.DataFolder.Equals(settings.DataFolder))
                        {
                            moveDataFolder = true;
                            moveFrom = previousSettings.DataFolder;
                            moveTo = settings.DataFolder;
                        }

                        recreate = settings.DataFolder != previousSettings.DataFolder || moveDataFolder;
                        if (settings.DiskSizeMiB < previousSettings.DiskSizeMiB)
                        {
                            recreate = true;
                            keepVolumeOnRecreate = false;
                        }
                    }

                    IEngineStateMachine engine = GetActiveStateMachine(_containerEngineModeMediator.LastValue, settings.WslEngineEnabled);
                    await WaitCurrentTransitionsAsync(engine); // Wait first for the current transition to finish

                    if (recreate)
                    {
                        await engine.DestroyAsync(keepVolumeOnRecreate);
                        // The data folder move sits between destroy and start, so it happens while
                        // the engine is down.
                        if (moveDataFolder)
                            await _backendAPIClient.MoveHyperVDataFolderAsync(moveFrom, moveTo);

                        await engine.StartAsync();
                    }
                    else
                    {
                        await engine.StopAsync();
                        await engine.StartAsync();
                    }
                }

                // Reached only when nothing escaped the notification block.
                _systrayNotifications.Notify("Docker Desktop is running", " ",
                                           NotificationLevel.Info, isWaiting: false);
            }
            catch (WslKernelUpdateNotInstalledException)
            {
                // A missing WSL kernel update only sets the tray error status and is not rethrown,
                // unlike every other failure here.
                _systrayNotifications.SetErrorStatus("Failed to restart");
            }
            catch (Exception e)
            {
                _systrayNotifications.NotifyError(e, "Failed to restart");
                throw;
            }
        }

        public Task ApplyAndRestartAsync(Action<Settings> changes = null)
        {
            Settings previousSettings = null;
            if (changes != null)
            {
                // Read before SaveChanges so RestartAsync can compare old against new. With
                // changes null, previousSettings stays null and RestartAsync does a plain stop and
                // start.
                previousSettings = _settingsLoader.Get();
                _settingsLoader.SaveChanges(changes);
            }

            return RestartAsync(previousSettings);
        }

        public async Task SwitchDaemonAsync(ContainerEngineMode? mode)
        {
            ContainerEngineMode previousContainerEngineMode = _containerEngineModeMediator.LastValue;
            // A null mode toggles the setting: UseWindowsContainers true gives Posix and false
            // gives Windows.
            ContainerEngineMode switchTo = mode ?? (_settingsLoader.Get().UseWindowsContainers ? ContainerEngineMode.Posix : ContainerEngineMode.Windows);
            Settings previousSettings = _settingsLoader.Get();

            IEngineStateMachine previousEngine = GetActiveStateMachine(previousContainerEngineMode, previousSettings.WslEngineEnabled);
            // Both machines are chosen with the WSL flag from the settings read before the switch.
            IEngineStateMachine newEngine = GetActiveStateMachine(switchTo, previousSettings.WslEngineEnabled);

            try
            {
                using (_systrayNotifications.NotifyAndHold("Docker Desktop is switching...",
                                                         "This may take some time",
                                                         NotificationLevel.Info))
                {
                    await WaitCurrentTransitionsAsync(previousEngine, newEngine); // Wait first for the current transition to finish
                    // Saved before starting the new engine. Both catch blocks write the old value
                    // back if anything below fails.
                    _settingsLoader.SaveChanges(a => a.UseWindowsContainers = (switchTo == ContainerEngineMode.Windows));

                    if (newEngine.CurrentState is RunningState)
                    {
                        await newEngine.StartProxyAsync();
                        _stateChangeSink.Post(newEngine, newEngine.CurrentState);
                    }
                    else
                    {
                        await newEngine.StartAsync();
                    }
                }

                // The mediator learns the new mode only after the new engine is running or
                // reattached.
                _containerEngineModeMediator.Raise(switchTo);
                _systrayNotifications.SetStatus("Docker Desktop is running", isWaiting: false);
            }
            catch (BackendQuitException exc)
            {
                // An incompatible Windows version restores the setting and is reported as a
                // warning, without starting the previous engine again.
                _settingsLoader.SaveChanges(a => a.UseWindowsContainers = previousSettings.UseWindowsContainers);
                _systrayNotifications.SetStatus("Docker Desktop is running", isWaiting: false);
                throw new BackendWarnException("Failed to switch because your Windows version is not compatible.\n\n" + exc.Message + "\n\nKeeping previous configuration.");
            }
            catch
            {
                _settingsLoader.SaveChanges(a => a.UseWindowsContainers = previousSettings.UseWindowsContainers);
                // Any other failure restores the setting, starts the previous engine again and
                // rethrows.
                await previousEngine.StartAsync();
                _systrayNotifications.SetStatus("Docker Desktop is running", isWaiting: false);
                throw;
            }
        }

        /// <summary>
        /// Throws when there are no packs at all. If none is activated, the first listed pack
        /// becomes the setting, saved without reporting the change to analytics.
        /// </summary>
        private void CheckVersionPack()
        {
            var packs = _versionPackHelper.ListVersionPacks();
            if (packs.Count == 0)
                throw new DockerException("No version pack found.");

            if (packs.Find(a => a.Activated) == null)
                _settingsLoader.SaveChanges(s => s.VersionPack = packs[0].Manifest.Name, track: false);
        }

        /// <summary>
        /// Awaiting CurrentState lets a state that is still transitioning finish. Machines are
        /// awaited one after another in argument order. A cancelled transition is ignored so
        /// waiting moves on, while any other exception propagates to the caller.
        /// </summary>
        private async Task WaitCurrentTransitionsAsync(params IEngineStateMachine[] machines)
        {
            foreach (var machine in machines)
            {
                try
                {
                    await machine.CurrentState;
                }
                catch (OperationCanceledException)
                {
                }
            }
        }
    }
}
