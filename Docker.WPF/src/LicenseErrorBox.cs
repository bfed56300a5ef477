using System;
using System.Windows.Media.Imaging;
using Docker.Core.Licensing;

namespace Docker.WPF
{
    public static class LicenseErrorBox
    {
        /// <summary>
        /// The caller shuts the application down once the box is closed.
        /// </summary>
        public static void ShowExitAppOnInvalidLicense(string licensePath, string errorMessage)
        {
            // The only button is relabelled Quit and the result is discarded, so closing the
            // window also leads to the exit.
            new DialogBox
            {
                Title = "Invalid license",
                Message = { Text = "The license is not valid" },
                Description = $"The license file {licensePath} could not be used: {errorMessage}\n\nThe application will now exit.",
                Image = { Source = new BitmapImage(new Uri("Images/msgError.png", UriKind.Relative)) }
            }.Show("Quit");
        }

        public static void ShowLicenseExpiredWarning(License license)
        {
            // license is dereferenced, so it must not be null. The box only informs and returns
            // nothing.
            new DialogBox
            {
                Title = "License expired",
                Message = { Text = "The license has expired" },
                Description = $"The license {license.Id} expired on {license.Expiration:d}. Contact your administrator to renew it.",
                Image = { Source = new BitmapImage(new Uri("Images/msgWarning.png", UriKind.Relative)) }
            }.ShowOk();
        }
    }
}
