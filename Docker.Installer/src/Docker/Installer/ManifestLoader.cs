/*
 * Finds and parses the manifest of an already installed copy. An installation directory set in the
 * global overrides takes priority, the base path of the detected existing installation comes next,
 * and with neither the result is null.
 */
using Docker.Core.Logging;
using System.IO;

namespace Docker.Installer
{
    internal class ManifestLoader
    {
        private readonly InstallerSettings _installerSettings;
        private readonly ExistingInstallation _existingInstallation;
        private readonly IManifestParser _manifestParser;
        private readonly Logger _logger = new Logger(typeof(ManifestLoader));

        public ManifestLoader(
            InstallerSettings installerSettings,
            ExistingInstallation existingInstallation,
            IManifestParser manifestParser)
        {
            _installerSettings = installerSettings;
            _existingInstallation = existingInstallation;
            _manifestParser = manifestParser;
        }

        public Manifest Load()
        {
            if (string.IsNullOrEmpty(_installerSettings.GlobalOverrides.InstallationDir))
            {
                // With no override and no detected installation there is nothing to read, so
                // callers must handle a null manifest.
                if (_existingInstallation == null)
                {
                    return null;
                }
                _logger.Info("No install path specified, looking for default installation registry key");
                return LoadManifestIfFileExist(_existingInstallation.BasePath);
            }
            _logger.Info($"Install path is {_installerSettings.GlobalOverrides.InstallationDir}.");
            return LoadManifestIfFileExist(_installerSettings.GlobalOverrides.InstallationDir);
        }

        /// <summary>
        /// Returns null only when app.json or its directory is missing; other failures, such as an
        /// unreadable file or invalid JSON, propagate to the caller.
        /// </summary>
        private Manifest LoadManifestIfFileExist(string installDir)
        {
            try
            {
                var filePath = Path.Combine(installDir, "app.json");
                var manifestText = File.ReadAllText(filePath);
                return Manifest.FromJson(manifestText, true, _installerSettings, _manifestParser);
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            catch (DirectoryNotFoundException)
            {
                return null;
            }
        }
    }
}
