/*
 * Shows the tutorial by asking the given window set to open it.
 */
using Docker.ApiServices.UserPrompts;

namespace Docker
{
    public class Tutorial: ITutorialShower
    {
        public void Show(IElectronWindows electronWindows)
        {
            electronWindows.OpenTutorial();
        }
    }
}
