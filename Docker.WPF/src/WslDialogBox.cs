/*
 * Static helpers for the dialogs around the WSL 2 and Hyper-V engines: missing WSL, an old Windows
 * build, cross-distro mounts, kernel install, and several fatal WSL or hypervisor errors. Most of
 * them build a fresh DialogBox with msgWarning.png and show it once; PromptForKernelInstall opens
 * a Wsl2KernelInstallDialog instead. The bool-returning methods pass back ShowYesNo's result, and
 * ShowInstallFeature maps its outcome onto InstallFeatureResult.
 */
using System;
using System.Text;
using System.Windows.Media.Imaging;

namespace Docker.WPF
{
    public static class WslDialogBox
    {
        /// <summary>
        /// Exit and UseHyperV take the implicit values 0 and 1, and Later and Hyperv are aliases
        /// with the same values. So Later == Exit is true, a switch cannot list both names of one
        /// pair as separate cases, and ToString on a value may give either of its names.
        /// </summary>
        public enum InstallFeatureResult
        {
            Exit,
            UseHyperV,
            // the names the GUI's replier switches on
            Later = Exit,
            Hyperv = UseHyperV,
        }

        /// <summary>
        /// With home set, the dialog is shown through ShowNoButton and the result is always Exit.
        /// Otherwise ShowCustom offers Use Hyper-V against Stop Docker, and only a true result
        /// gives UseHyperV; for example, home = false with ShowCustom returning false yields Exit.
        /// </summary>
        public static InstallFeatureResult ShowInstallFeature(bool home)
        {
            var installScript = new StringBuilder();
            installScript.Append("Install WSL using this PowerShell script (in an administrative PowerShell) and restart your computer before using Docker Desktop:\n\n");
            // The command enables both optional features in one call by passing them as a
            // PowerShell array; it is display text only and nothing here runs it.
            installScript.Append("Enable-WindowsOptionalFeature -Online -FeatureName $(\"VirtualMachinePlatform\", \"Microsoft-Windows-Subsystem-Linux\")");
            var dialog = new DialogBox
            {
                Title = "Docker Desktop - Install WSL 2",
                Message = { Text = "WSL 2 is not installed" },
                Image = { Source = new BitmapImage(new Uri("Images/msgWarning.png", UriKind.Relative)) },
                Description = installScript.ToString(),
            };
            if (home)
            {
                dialog.ShowNoButton();
                return InstallFeatureResult.Exit;
            }
            else
            {
                if (dialog.ShowCustom("Use Hyper-V", "Stop Docker"))
                {
                    return InstallFeatureResult.UseHyperV;
                }
                else
                {
                    return InstallFeatureResult.Exit;
                }
            }
        }

        /// <summary>
        /// Returns ShowYesNo's result unchanged. The description maps OK to restarting on Hyper-V
        /// and Cancel to stopping, but acting on the value is up to the caller.
        /// </summary>
        public static bool ShowWindowsVersionTooLow()
        {
            return new DialogBox
            {
                Title = "Docker Desktop - Windows Version",
                Message = { Text = "WSL 2 engine requires Windows Build 19018 or higher" },
                Image = { Source = new BitmapImage(new Uri("Images/msgWarning.png", UriKind.Relative)) },
                Description = "Click Ok to restart Docker Desktop using hyper-v, or Cancel to stop Docker Desktop"
            }.ShowYesNo();
        }

        /// <summary>
        /// distroName is only interpolated into the heading; a null name leaves a blank there,
        /// since interpolation formats null as empty.
        /// </summary>
        public static bool ShowPromptForEnableCrossDistroMount(string distroName)
        {
            return new DialogBox
            {
                Title = "Docker Desktop - Enable Cross-distro Mounts",
                Message = { Text = $"Cross distro mounts are not enabled for distro {distroName}" },
                Image = { Source = new BitmapImage(new Uri("Images/msgWarning.png", UriKind.Relative)) },
                Description = "Click Ok to enable it and restart the distro, or Cancel to disable WSL integration with this Distro"
            }.ShowYesNo();
        }

        /// <summary>
        /// This method never calls restart itself. It only hands the callback to
        /// Wsl2KernelInstallDialog, then calls that dialog's ShowDialog and ignores what it
        /// returns.
        /// </summary>
        public static void PromptForKernelInstall(Action restart)
        {
            var window = new Wsl2KernelInstallDialog(restart);
            window.ShowDialog();
        }

        /// <summary>
        /// This helper and the ones below return nothing, so a caller cannot tell from the call how
        /// the box was closed.
        /// </summary>
        public static void ShowWSLDataDistroDriveMissing()
        {
            new DialogBox
            {
                Title = "Docker Desktop - WSL data distro drive missing",
                Message = { Text = $"The Docker Desktop WSL data distro drive is missing." },
                Image = { Source = new BitmapImage(new Uri("Images/msgWarning.png", UriKind.Relative)) },
                Description = "The Docker Desktop WSL data distro is registered with WSL, but its drive seems to be missing. If this issue persists, run \"wsl --unregister docker-desktop-data\" before restarting Docker Desktop. Note that unregistering the data distro will delete any previously created containers."
            }.Show("Quit");
        }

        /// <summary>
        /// The dialog shows the wsl --update command and a link but runs nothing itself.
        /// </summary>
        public static void ShowWSLKernelVersionTooLow()
        {
            new DialogBox
            {
                Title = "Docker Desktop - WSL kernel version update needed",
                Message = { Text = $"Docker Desktop requires a newer WSL kernel version." },
                Image = { Source = new BitmapImage(new Uri("Images/msgWarning.png", UriKind.Relative)) },
                Description = "Update the WSL kernel by running \"wsl --update\" or follow instructions at https://docs.microsoft.com/windows/wsl/wsl2-kernel."
            }.Show("Quit");
        }

        public static void ShowWSLNotResponsive()
        {
            new DialogBox
            {
                Title = "Docker Desktop - WSL is not responding",
                Message = { Text = $"Docker Desktop is unable to communicate with the Windows Subsystem for Linux." },
                Image = { Source = new BitmapImage(new Uri("Images/msgWarning.png", UriKind.Relative)) },
                Description = "Restart WSL and try running Docker Desktop again. In cases where WSL becomes unresponsive, usually a reboot is required."
            }.Show("Quit");
        }

        public static void ShowHypervisorNotPresent()
        {
            new DialogBox
            {
                Title = "Docker Desktop - Windows Hypervisor is not present",
                Message = { Text = $"Docker Desktop is unable to detect a Hypervisor." },
                Image = { Source = new BitmapImage(new Uri("Images/msgWarning.png", UriKind.Relative)) },
                Description = "Hardware assisted virtualization and data execution protection must be enabled in the BIOS. See https://docs.vendor.example/desktop/windows/troubleshoot/#virtualization"
            }.Show("Quit");
        }

        /// <summary>
        /// Unlike most boxes here, the long explanation goes into the heading (Message) and the
        /// remedy into Description. Both are verbatim literals, so an escape such as \n added to
        /// them would appear as two characters rather than a line break.
        /// </summary>
        public static void ShowWSLUnexpectedError()
        {
            var description = @"An unexpected error was encountered while executing a WSL command. Common causes include access rights issues, which occur after waking the computer or not being connected to your domain/active directory.";
            var details = @"Please try shutting WSL down (wsl --shutdown) and/or rebooting your computer. If not sufficient, WSL may need to be reinstalled fully. As a last resort, try to uninstall/reinstall Docker Desktop. If the issue persists please collect diagnostics and submit an issue (https://docs.vendor.example/desktop/troubleshoot/overview/#diagnose-from-the-terminal).";
            new DialogBox
            {
                Title = "Unexpected WSL error",
                Message = { Text = description },
                Image = { Source = new BitmapImage(new Uri("Images/msgWarning.png", UriKind.Relative)) },
                Description = details
            }.Show("Quit");
        }

        public static void ShowWSLPreparingDirectoryError()
        {
            var description = @"An unexpected error was encountered while preparing a WSL distro destination directory.";
            var details = @"The most likely cause for this is WSL still holding onto handles for the contents of the directory in question. So shut it down (wsl --shutdown), or reboot your machine. If the issue persists please collect diagnostics and submit an issue (https://docs.vendor.example/desktop/troubleshoot/overview/#diagnose-from-the-terminal).";
            new DialogBox
            {
                Title = "Unexpected WSL error",
                Message = { Text = description },
                Image = { Source = new BitmapImage(new Uri("Images/msgWarning.png", UriKind.Relative)) },
                Description = details
            }.Show("Quit");
        }

        public static void ShowWSLIntegrationTimeoutError()
        {
            var description = @"A timeout occured while waiting for a WSL integration agent to become ready.";
            var details = @"This can occur when starting after an abrupt termination. To work around the issue, please terminate WSL (wsl --shutdown) and start Docker Desktop again. If the issue persists please collect diagnostics and submit an issue (https://docs.vendor.example/desktop/troubleshoot/overview/#diagnose-from-the-terminal).";
            new DialogBox
            {
                Title = "Unexpected WSL error",
                Message = { Text = description },
                Image = { Source = new BitmapImage(new Uri("Images/msgWarning.png", UriKind.Relative)) },
                Description = details
            }.Show("Quit");
        }
    }
}
