/*
 * Finds a valid enterprise license, falling back to asking the user for a license file. Without an
 * explicit path, the admin license is tried first and then the user license; an explicit path
 * skips the admin license. Inside the loop, a file the user browses to is copied to the user
 * license path and loaded again from there before being returned.
 */
using Docker.ApiServices.Licensing;
using Docker.Core;
using Docker.Core.Licensing;

namespace Docker
{
    public class GuiLicenseChecker
    {
        private readonly ILicenseFileLoader _licenseFileLoader;
        private readonly ILicenseCheckingUserInterface _licenseCheckingUserInterface;
        private readonly ILogger _logger = new Logger(typeof(GuiLicenseChecker));

        public GuiLicenseChecker(ILicenseCheckingUserInterface licenseCheckingUserInterface, ILicenseFileLoader licenseFileLoader)
        {
            _licenseCheckingUserInterface = licenseCheckingUserInterface;
            _licenseFileLoader = licenseFileLoader;
        }

        public License? CheckEnterpriseLicense(string? licenseFilePath, bool unattended)
        {
            if (string.IsNullOrEmpty(licenseFilePath))
            {
                var adminLicense = _licenseFileLoader.Load(Paths.AdminLicenseFilePath, out var adminLicenseError);
                if (adminLicense != null)
                {
                    return adminLicense;
                }

                _logger.Error(adminLicenseError);
            }

            // pickUserLicense marks that currentFilePath came from the file dialog. A successful
            // load of such a file leads to a copy and a reload from the user license path instead
            // of an immediate return.
            var pickUserLicense = false;
            var currentFilePath = string.IsNullOrEmpty(licenseFilePath) ? Paths.UserLicenseFilePath : licenseFilePath;
            while (true)
            {
                var license = _licenseFileLoader.Load(currentFilePath, out var errorMessage);
                if (license != null)
                {
                    if (pickUserLicense)
                    {
                        _licenseCheckingUserInterface.CopyUserLicenceFile(currentFilePath);
                        currentFilePath = Paths.UserLicenseFilePath;
                        pickUserLicense = false;
                        // now try to load it
                        continue;
                    }

                    return license;
                }

                _logger.Error("License check failed: " + errorMessage);
                // Unattended runs never show a dialog, so the first failed load returns null.
                // Interactive runs keep looping until a license loads, the user chooses Quit, or
                // the user cancels the file dialog.
                if (unattended)
                {
                    return null;
                }

                var dialogAction = _licenseCheckingUserInterface.PromptForInvalidLicenseAction(errorMessage);
                if (dialogAction == InvalidLicenseDialogAction.Quit)
                {
                    return null;
                }

                currentFilePath = _licenseCheckingUserInterface.GetNewLicenseFilePath();
                if (currentFilePath == null)
                {
                    return null;
                }

                pickUserLicense = true;
            }
        }
    }
}
