/*
 * Runs the container engines as a group: start, stop (optionally all), reset, stop and destroy one
 * mode's engine, restart given previous settings, apply changes and restart, switch daemon, and
 * remove per-backend data.
 */
using System;
using System.Threading.Tasks;
using Docker.Core;
using Docker.Core.Di;

namespace Docker.ApiServices.StateMachines
{
    public interface IEngines
    {
        Task StartAsync();
        Task StopAsync(bool allEngines = false);
        Task ResetToDefaultAsync();
        Task StopAndDestroyAsync(ContainerEngineMode mode, bool keepDisk);
        Task RestartAsync(Settings previous = null);
        Task ApplyAndRestartAsync(Action<Settings> changes = null);
        Task SwitchDaemonAsync(ContainerEngineMode? mode);
        Task RemoveDataAsync(bool removeHyperVData, bool removeWSL2Data, bool removeWindowsContainersData);
    }
}
