/*
 * Checks for administrator rights and relaunches the installer in one of two ways: elevated
 * through UAC, or from a temporary copy when the running executable sits inside the installation
 * it would change. The elevated relaunch waits for the child and passes its exit code through. A
 * relaunch-as-admin flag carried in the arguments stops a failed elevation from relaunching again.
 * The temp relaunch adds a remove-self flag, so the copy deletes itself after it runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;

namespace CommunityInstaller
{
    internal class ProcessEnvironmentDetector : IProcessEnvironmentDetector
    {
        internal const string RelaunchAsAdminArg = "--relaunch-as-admin";

        private readonly ILog _log;

        public ProcessEnvironmentDetector(ILogManager logManager)
        {
            this._log = logManager.GetLogger("ProcessEnvironmentDetector");
        }

        public bool IsAdministrator
        {
            get
            {
                var id = WindowsIdentity.GetCurrent();
                var principal = new WindowsPrincipal(id);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        public int RelaunchAsAdmin(InstallerSettings settings)
        {
            this._log.LogOut("Not run as admin, relaunching with UAC prompt");

            // application failed to run as admin, probably because UAC could not go through
            // avoid an infinite loop
            if (settings.RelaunchSwitches.IsRelaunchAsAdmin)
            {
                _log.LogError("Failed to run as admin. Check that you are running as an administrator or that User Account Control is enabled.");
                return -1;
            }

            // spawns a new admin-powered process, waits for it to terminate
            // and returns the same return code of the regular execution
            var exe = Process.GetCurrentProcess().MainModule.FileName;
            // Verb "runas" with UseShellExecute brings up the UAC prompt. If the user declines,
            // Process.Start throws, and nothing here catches it.
            var flags = settings.WithRelaunchAsAdmin(true).ToFlags();
            var args = new ProcessStartInfo()
            {
                FileName = exe,
                Arguments = flags,
                Verb = "runas",
                UseShellExecute = true,
            };

            var process = Process.Start(args);
            process.WaitForExit();

            return process.ExitCode;
        }

        /// <summary>
        /// Returns false and does nothing when the executable is not inside the installation's base
        /// path. Returns true once a temp copy has started; that copy is not waited on.
        /// </summary>
        public bool RelaunchFromTemp(InstallerSettings settings, ExistingInstallation installation)
        {
            if (!this.IsLaunchingFromEnvironmentBasePath(installation))
            {
                return false;
            }

            this._log.LogOut("Relaunching from temp folder");

            // A random folder name gives each relaunch its own directory under the temp path.
            var tempDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(tempDir);

            var tempExe = Path.Combine(tempDir, Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName));

            File.Copy(Process.GetCurrentProcess().MainModule.FileName, tempExe, overwrite: true);

            Process.Start(tempExe, settings.WithRemoveSelf(true).ToFlags());
            return true;
        }

        private bool IsLaunchingFromEnvironmentBasePath(ExistingInstallation installation)
        {
            if (installation?.BasePath == null)
            {
                return false;
            }
            else
            {
                // Case-insensitive prefix match. Example: base C:\Program Files\Docker\Docker
                // matches C:\program files\docker\docker\Installer.exe.
                return Process.GetCurrentProcess().MainModule.FileName.StartsWith(installation.BasePath, StringComparison.InvariantCultureIgnoreCase);
            }
        }
    }
}
