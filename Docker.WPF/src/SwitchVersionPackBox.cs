using Docker.Core;
using System;
using System.Windows.Media.Imaging;

namespace Docker.WPF
{
    public static class SwitchVersionPackBox
    {
        /// <summary>
        /// Switching the version pack restarts the engine, so the restart setting governs this prompt
        /// as it does RestartVmBox.
        /// </summary>
        public static bool ShowConfirm(ISettingsLoader settingsLoader)
        {
            // Both the getter and the setter address DisplayRestartDialog. Whatever the helper
            // records through the setter therefore also affects the restart prompt.
            return new DialogBox
            {
                Title = "Switch version",
                Message = { Text = "Switch engine version" },
                Description = "You are about to switch to another engine version. The switch restarts the engine and stops all running containers.\n\nDo you want to continue?",
                Image =
                {
                    Source = new BitmapImage(new Uri("Images/msgWarning.png", UriKind.Relative))
                },
                OkButton =
                {
                    Content = "Switch"
                }
            }.ShowYesNoIfNotAutoConfirmed(settingsLoader, x => x.DisplayRestartDialog, x => x.DisplayRestartDialog = false);
        }
    }
}
