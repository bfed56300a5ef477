using Docker.Core;

namespace Docker.ApiServices.UserPrompts
{
    /// <summary>
    /// Opens the windows of the front end program (bundled in the resources folder) by starting it
    /// with the window to show; a front end that already runs brings that window up.
    /// </summary>
    public class ElectronWindows : IElectronWindows
    {
        public static string FrontEndExe => Paths.InResourcesDir("Docker Desktop.exe");

        private readonly ICmd _cmd;

        public ElectronWindows(ICmd cmd)
        {
            _cmd = cmd;
        }

        public void OpenAppDesigner() => Open("app-designer");
        public void OpenSettings() => Open("settings");
        public void OpenTutorial() => Open("tutorial");
        public void OpenAboutBox() => Open("about");
        public void OpenWsl2() => Open("wsl2");
        public void OpenTroubleshoot() => Open("troubleshoot");
        public void OpenDashboard() => Open("dashboard");
        public void OpenWSLIntegrationSettings() => Open("settings/resources/wsl-integration");

        private void Open(string window)
        {
            _cmd.RunWindowed(FrontEndExe, $"--open={window}");
        }
    }
}
