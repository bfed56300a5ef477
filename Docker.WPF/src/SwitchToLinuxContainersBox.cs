/*
 * Asks for confirmation before switching to Linux containers, with a warning image and the OK
 * button relabeled Switch.
 */
using Docker.Core;
using System;
using System.Windows.Media.Imaging;

namespace Docker.WPF
{
    public static class SwitchToLinuxContainersBox
    {
        public static bool ShowConfirm(ISettingsLoader settingsLoader)
        {
            // The reader and writer passed to ShowYesNoIfNotAutoConfirmed use
            // DisplaySwitchWinLinContainers, the same setting the Windows-containers box uses, so
            // clearing it through either box affects both directions.
            return new DialogBox
            {
                Title = "Switch to Linux containers",
                Message = { Text = "Switch to Linux containers" },
                Description = "You are about to switch to Linux containers. Existing containers will continue to run, but you will not be able to manage them until you switch back to Windows containers. No data will be lost otherwise.\n\nDo you want to continue?",
                Image =
                {
                    Source = new BitmapImage(new Uri("Images/msgWarning.png", UriKind.Relative))
                },
                OkButton =
                {
                    Content = "Switch"
                }
            }.ShowYesNoIfNotAutoConfirmed(settingsLoader, x => x.DisplaySwitchWinLinContainers, x => x.DisplaySwitchWinLinContainers = false);
        }
    }
}
