/*
 * Shows license errors on the WPF UI thread. An invalid license shows an exit message and then
 * shuts the application down, while an expired license only shows a warning. Both calls use
 * Dispatcher.Invoke, so they block the caller until the dialog work finishes.
 */
using System.Windows;
using Docker.ApiServices.Licensing;
using Docker.Core.Licensing;
using Docker.WPF;

namespace Docker
{
    public class LicenseErrorUIHandler : ILicenseErrorHandler
    {
        private readonly App _application;

        public LicenseErrorUIHandler(App application)
        {
            _application = application;
        }

        public void OnInvalid(string licensePath, string errorMessage)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                LicenseErrorBox.ShowExitAppOnInvalidLicense(licensePath, errorMessage);
                _application.ShutdownAndExit();
            });
        }

        public void OnExpired(License license)
        {
            Application.Current.Dispatcher.Invoke(() => LicenseErrorBox.ShowLicenseExpiredWarning(license));
        }
    }
}
