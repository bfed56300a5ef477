/*
 * Starts Docker Desktop from the install directory after an install, when the settings ask for
 * automatic restart or it was running before. Missing executables and start failures are only
 * logged, never thrown, so a launch problem does not change the install result.
 */
using Docker.Core.Logging;
using System;
using System.Diagnostics;
using System.IO;

namespace Docker.Installer
{
    internal static class DockerDesktopLauncher
    {
        private const string DockerDesktopExe = "Docker Desktop.exe";

        public static bool IsRunning()
        {
            // Process names omit the ".exe" extension, so this matches running "Docker
            // Desktop.exe" instances.
            return Process.GetProcessesByName("Docker Desktop").Length > 0;
        }

        public static void TryStart(string installPath, UISettings uiSettings, ILogger logger = null, bool wasRunningBeforeInstall = false)
        {
            // Launch is skipped only when neither the auto-start setting nor the earlier running
            // state asks for it.
            if (!uiSettings.AutoCloseAndStartDocker && !wasRunningBeforeInstall)
            {
                return;
            }

            var exePath = Path.Combine(installPath, DockerDesktopExe);
            if (!File.Exists(exePath))
            {
                if (logger != null)
                {
                    logger.Warning($"Docker Desktop executable not found at {exePath}, skipping launch");
                }
                return;
            }

            try
            {
                if (logger != null)
                {
                    logger.Info($"Starting Docker Desktop: {exePath}");
                }
                // The UI settings are converted back into command-line flags for the launched
                // process.
                Process.Start(exePath, uiSettings.ToFlags());
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.Error($"Failed to start Docker Desktop: {ex}");
                }
            }
        }
    }
}
