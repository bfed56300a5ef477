/*
 * Decides how the installer process must relaunch itself and does the relaunch. RelaunchAsAdmin
 * restarts the executable through a UAC prompt; if the executable's folder holds any .dll, it
 * first copies the executable alone into a fresh temp folder and deletes that folder after the
 * child exits. RelaunchFromTemp restarts from a temp copy when the running executable lies inside
 * the existing installation's base path. Both wait for the child to finish. IsUnsafeLocation
 * applies the same .dll test to the current executable unless an environment variable bypasses it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Docker.Core.Logging;

namespace Docker.Installer
{
    internal class ProcessEnvironmentDetector : IProcessEnvironmentDetector
    {
        internal const string RelaunchAsAdminArg = "--relaunch-as-admin";
        internal const string RelaunchFromTempArg = "--relaunch-from-temp";

        private readonly Logger _logger = new Logger(typeof(ProcessEnvironmentDetector));

        /// <summary>
        /// Relaunches this process to perform the installation with administrator privileges.
        /// </summary>
        /// <returns>The relaunched process's exit code, or -1 if this process is already a failed relaunch as administrator.</returns>
        public int RelaunchAsAdmin(InstallerSettings settings)
        {
            _logger.Info("Not run as admin, relaunching with UAC prompt");
            // A process already started with the relaunch-as-admin switch that still lacks
            // elevation returns NotElevated instead of relaunching again, which prevents an
            // endless chain of prompts.
            if (settings.RelaunchSwitches.IsRelaunchAsAdmin)
            {
                _logger.Error("Failed to run as admin. Check that you are running as an administrator or that User Account Control is enabled.");
                return ExitCodes.NotElevated;
            }

            var exe = Process.GetCurrentProcess().MainModule.FileName;

            var unsafe_ = false;
            // Copying only the executable into an empty temp folder leaves the elevated child
            // without neighbouring DLLs.
            if (IsExecutionUnsafe(exe))
            {
                exe = InstallerTmpCopy(exe);
                unsafe_ = true;
            }

            var procInfo = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = settings.WithRelaunchAsAdmin().ToFlags(),
                Verb = "runas",
                UseShellExecute = true,
            };

            // Rechecked on the path actually launched, so a temp folder that still holds a DLL
            // aborts before anything runs elevated.
            if (IsExecutionUnsafe(exe))
            {
                throw new Exception("Unsafe location");
            }

            try
            {
                // If the UAC prompt is declined, Process.Start throws. The exception propagates
                // after the finally block has removed the temp folder.
                var proc = Process.Start(procInfo);
                proc.WaitForExit();
                return proc.ExitCode;
            }
            catch
            {
                throw;
            }
            finally
            {
                // Clean up the temporary directory
                if (unsafe_)
                {
                    try
                    {
                        // Deletes the whole temp folder created by InstallerTmpCopy, not just the
                        // copied executable; a failure is only logged.
                        Directory.Delete(Path.GetDirectoryName(exe), true);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning($"Failed to delete directory: {ex}");
                    }
                }
            }
        }

        /// <summary>
        /// Returns false without launching anything unless the executable runs from the
        /// installation's base path. Otherwise it starts a temp copy with the current settings plus
        /// the remove-self and relaunch-from-temp switches, and returns true once that copy exits.
        /// </summary>
        public bool RelaunchFromTemp(InstallerSettings settings, ExistingInstallation installation)
        {
            if (!IsLaunchingFromEnvironmentBasePath(installation))
            {
                return false;
            }

            _logger.Info("Relaunching from temp folder");
            var args = settings.WithRemoveSelf().ToFlags() + " " + RelaunchFromTempArg;
            var proc = Process.Start(InstallerTmpCopy(Process.GetCurrentProcess().MainModule.FileName), args);
            proc.WaitForExit();
            return true;
        }

        private static string InstallerTmpCopy(string src)
        {
            // Each call gets a new temp folder, and the copy overwrites any file of the same name
            // there.
            string folder = Docker.Core.DiskUtils.DiskUtils.CreateTempFolder();
            string dst = Path.Combine(folder, Path.GetFileName(src));
            File.Copy(src, dst, true);
            return dst;
        }

        private bool IsLaunchingFromEnvironmentBasePath(ExistingInstallation installation)
        {
            if (string.IsNullOrEmpty(installation?.BasePath))
            {
                return false;
            }

            // A case-insensitive prefix test, e.g. BasePath C:\Program Files\Docker\Docker matches
            // an executable at C:\Program Files\Docker\Docker\installer.exe.
            var fromBasePath =
                Process.GetCurrentProcess().MainModule.FileName.StartsWith(
                    installation.BasePath,
                    StringComparison.InvariantCultureIgnoreCase);

            _logger.Info($"Launching from base path: {fromBasePath}");

            return fromBasePath;
        }

        private bool IsExecutionUnsafe(string exeName)
        {
            // Names are lower-cased first, so .DLL and .Dll also count. A single such file in the
            // folder is enough to mark the location unsafe.
            var currentDlls = Directory.GetFiles(Path.GetDirectoryName(exeName)).Where(s => s.ToLower().EndsWith(".dll"));
            return currentDlls.ToArray().Length != 0;
        }

        public bool IsUnsafeLocation()
        {
            try
            {
                // Any value of this variable, whatever it holds, skips the DLL check; errors
                // reading it are swallowed and the check runs normally.
                if (Environment.GetEnvironmentVariable("DOCKER_INSTALLER_ALLOW_UNSAFE_LOCATION") != null)
                {
                    _logger.Warning("Bypassing unsafe-location check due to DOCKER_INSTALLER_ALLOW_UNSAFE_LOCATION environment variable.");
                    return false;
                }
            }
            catch { }

            return IsExecutionUnsafe(Process.GetCurrentProcess().MainModule.FileName);
        }

    }
}
