/*
 * Asks for confirmation before a factory reset, with a warning image and the OK button relabeled
 * Reset. The bool from ShowYesNo is returned unchanged, and the reset itself is left to the
 * caller.
 */
using System;
using System.Windows.Media.Imaging;

namespace Docker.WPF
{
    public static class ResetToDefaultBox
    {
        public static bool ShowConfirm()
        {
            return new DialogBox
            {
                Title = "Reset to factory defaults",
                Message = { Text = "Reset Docker Desktop to factory defaults" },
                Description = "You are about to reset Docker Desktop. A factory reset destroys all Docker containers and images local to the machine, and restores the application to its original state, as when it was first installed.\n\nDo you want to continue?",
                Image =
                {
                    Source = new BitmapImage(new Uri("Images/msgWarning.png", UriKind.Relative))
                },
                OkButton =
                {
                    Content = "Reset"
                }
            }.ShowYesNo();
        }
    }
}
