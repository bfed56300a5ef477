using Docker.ApiServices.UserPrompts;

namespace Docker.WPF
{
    /// <summary>
    /// Unattended runs open no tutorial.
    /// </summary>
    public class NopTutorialShower : ITutorialShower
    {
        public void Show(IElectronWindows electronWindows)
        {
        }
    }
}
