/*
 * Supplies the dialogs and the file copy that the license check loop relies on: a message box
 * choosing Browse or Quit, a file picker limited to .lic files, and a copy of the chosen file over
 * the user license path.
 */
using System.Windows.Forms;
using Docker.Core;
using Docker.WPF;

namespace Docker
{
    public class LicenseCheckingUserInterface : ILicenseCheckingUserInterface
    {
        public InvalidLicenseDialogAction PromptForInvalidLicenseAction(string errorMessage)
        {
            var browse = NoValidLicenseFoundMessageBox.Show(errorMessage);

            if (browse)
            {
                return InvalidLicenseDialogAction.Browse;
            }
            return InvalidLicenseDialogAction.Quit;
        }

        public string? GetNewLicenseFilePath()
        {
            var fileDialog = new OpenFileDialog()
            {
                Filter = "Docker Desktop License Files|*.lic",
                FilterIndex = 1,
            };
            // Any result other than OK, such as closing the dialog, returns null, which
            // GuiLicenseChecker treats as giving up.
            if (fileDialog.ShowDialog() != DialogResult.OK)
            {
                return null;
            }

            return fileDialog.FileName;
        }

        public void CopyUserLicenceFile(string filePath)
        {
            System.IO.File.Copy(filePath, Paths.UserLicenseFilePath, true);
        }
    }
}
