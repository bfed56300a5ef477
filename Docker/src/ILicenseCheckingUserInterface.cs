/*
 * Declares the license-problem flow: picking Quit or Browse for an error message, getting a new
 * license file path, and copying that file.
 */
using Docker.Core.Di;

namespace Docker
{
    [ImplementedBy(typeof(LicenseCheckingUserInterface))]
    public interface ILicenseCheckingUserInterface
    {
        InvalidLicenseDialogAction PromptForInvalidLicenseAction(string errorMessage);

        string GetNewLicenseFilePath();

        void CopyUserLicenceFile(string filePath);
    }

    public enum InvalidLicenseDialogAction
    {
        Quit,
        Browse
    }
}
