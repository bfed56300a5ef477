/*
 * Shows the tutorial through the IElectronWindows that is passed in.
 */
namespace Docker.ApiServices.UserPrompts
{
    public interface ITutorialShower
    {
        void Show(IElectronWindows electronWindows);
    }
}
