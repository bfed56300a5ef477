/*
 * Asks for confirmation before a restart, with a warning image and the OK button relabeled
 * Restart.
 */
using Docker.Core;
using System;
using System.Windows.Media.Imaging;

namespace Docker.WPF
{
    public static class RestartVmBox
    {
        public static bool ShowConfirm(ISettingsLoader settingsLoader)
        {
            // ShowYesNoIfNotAutoConfirmed gets the settings loader plus a reader and a writer for
            // DisplayRestartDialog. The writer only ever sets that setting to false, and whatever
            // the helper returns is passed back.
            return new DialogBox 
            {
                Title = "Restart Docker Desktop",
                Message = { Text = "Restart Docker Desktop" },
                Description = "You are about to restart Docker Desktop. A restart stops all running containers. No data will be lost otherwise.\n\nDo you want to continue?",
                Image =
                {
                    Source = new BitmapImage(new Uri("Images/msgWarning.png", UriKind.Relative))
                },
                OkButton =
                {
                    Content = "Restart"
                }
            }.ShowYesNoIfNotAutoConfirmed(settingsLoader, x => x.DisplayRestartDialog, x => x.DisplayRestartDialog = false);
        }
    }
}
