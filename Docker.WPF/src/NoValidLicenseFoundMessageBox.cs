using System;
using System.Windows.Media.Imaging;

namespace Docker.WPF
{
    public static class NoValidLicenseFoundMessageBox
    {
        /// <summary>
        /// True when the user chooses to browse for a license file; false means quit.
        /// </summary>
        public static bool Show(string errorMessage)
        {
            return new DialogBox
            {
                Title = "License",
                Message = { Text = "No valid license found" },
                Description = errorMessage + "\n\nBrowse for a license file, or quit.",
                Image = { Source = new BitmapImage(new Uri("Images/msgError.png", UriKind.Relative)) }
            }.ShowCustom("Browse", "Quit");
        }
    }
}
