/*
 * Finds any existing installation together with its manifest. With no configured directory, the
 * registry entry named "Docker Desktop" is looked up first, and the manifest is read from that
 * entry's BasePath; the manifest may be null there. With a configured directory, the manifest must
 * exist there first, and its RegistryKey names the registry entry to load. Returns (null, null)
 * when neither route finds anything.
 */
using System;
using System.IO;
using Docker.Core;
using Docker.Core.Logging;

namespace Docker.Installer
{
    class ManifestAndExistingInstallationLoader
    {
        private readonly InstallerSettings _installerSettings;
        private readonly Logger _logger = new Logger(typeof(ManifestAndExistingInstallationLoader));

        public ManifestAndExistingInstallationLoader(InstallerSettings installerSettings)
        {
            this._installerSettings = installerSettings;
        }

        public (ExistingInstallation, Manifest) Load()
        {
            if (String.IsNullOrEmpty(this._installerSettings.GlobalOverrides.InstallationDir))
            {
                _logger.Info("No install path specified, looking for default installation registry key");
                var ei = ExistingInstallation.FromRegistry(this._installerSettings, "Docker Desktop");
                if (ei == null)
                {
                    return (null, null);
                }
                return (ei, LoadManifestIfFileExist(ei.BasePath));
            }

            _logger.Info($"Install path is {this._installerSettings.GlobalOverrides.InstallationDir}. Loading manifest first");
            Manifest manifest = LoadManifestIfFileExist(this._installerSettings.GlobalOverrides.InstallationDir);
            // A configured directory without a manifest counts as no installation, even if a
            // registry entry exists.
            if (manifest == null)
            {
                _logger.Info("No manifest found, returning no existing install");
                return (null, null);
            }

            _logger.Info($"Manifest found, with registryKey {manifest.RegistryKey}");
            return (ExistingInstallation.FromRegistry(this._installerSettings, manifest.RegistryKey), manifest);
        }

        /// <summary>
        /// Only a missing file or missing directory maps to null; read errors and manifest parse
        /// errors still propagate to the caller.
        /// </summary>
        private Manifest LoadManifestIfFileExist(string installDir)
        {
            try
            {
                return Manifest.FromJson(File.ReadAllText(Path.Combine(installDir, "installationmanifest.json")), true, this._installerSettings);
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
