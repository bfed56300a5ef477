/*
 * Contract, implemented by ElectronWindows, for opening UI windows: app designer, settings,
 * tutorial, about box, WSL 2, troubleshoot, dashboard and WSL integration settings.
 */
using Docker.Core.Di;

namespace Docker.ApiServices.UserPrompts
{
    [ImplementedBy(typeof(ElectronWindows))]
    public interface IElectronWindows
    {
        void OpenAppDesigner();
        void OpenSettings();
        void OpenTutorial();
        void OpenAboutBox();
        void OpenWsl2();
        void OpenTroubleshoot();
        void OpenDashboard();
        void OpenWSLIntegrationSettings();
    }
}
