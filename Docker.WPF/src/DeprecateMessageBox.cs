/*
 * Implements IDeprecateMessageBox with a one-button DialogBox warning that the given Windows build
 * is deprecated. The number appears in both the heading and the description, and ShowOk's outcome
 * is not used.
 */
using System;
using System.Windows.Media.Imaging;

namespace Docker.WPF
{
    public class DeprecateMessageBox : IDeprecateMessageBox
    {
        public void ShowConfirm(int buildNumber)
        {
            new DialogBox
            {
                Title = "Docker Desktop",
                Message = { Text = $"Windows {buildNumber} is deprecated" },
                Description =
                    $"You can still use Docker Desktop but you are on Windows {buildNumber}.\nYou will not be able to install further major updates (3.6.0 and above).\n\nWe recommend upgrading to the latest version of Windows.",
                Image =
                {
                    Source = new BitmapImage(new Uri("Images/msgWarning.png", UriKind.Relative))
                },
            }.ShowOk();
        }
    }
}
