/*
 * Finds the existing installation and its stored manifest, and the install path override decides
 * the order. With no override, it looks up the installation under the fixed "Docker Desktop"
 * registry key and then reads installationmanifest.json from that installation's base path. With
 * an override, it reads the manifest from that path first and then looks up the installation under
 * the manifest's RegistryKey. Either half of the returned pair can be null.
 */
using System.IO;
using System.Windows;

namespace CommunityInstaller
{
    internal class ManifestAndExistingInstallationLoader
    {
        private readonly InstallerSettings _installerSettings;
        private readonly ILogManager _logManager;
        private readonly ILog _log;

        public ManifestAndExistingInstallationLoader(InstallerSettings installerSettings, ILogManager logManager)
        {
            this._installerSettings = installerSettings;
            this._logManager = logManager;
            this._log = logManager.GetLog<ManifestAndExistingInstallationLoader>();
        }

        /// <summary>
        /// Possible results: (null, null) when nothing is found; an installation with a null
        /// manifest when the default branch finds no manifest file; and, in the override branch, a
        /// manifest paired with whatever FromRegistry returns for its key.
        /// </summary>
        public (ExistingInstallation, Manifest) Load()
        {
            Manifest m;

            // This branch loads the existing installation first and then tries to load the
            // manifest from the installation folder
            if (string.IsNullOrEmpty(_installerSettings.GlobalOverrides.InstallPath))
            {
                _log.LogOut("No install path specified, looking for default installation registry key");
                var installation = ExistingInstallation.FromRegistry(this._installerSettings, "Docker Desktop");
                if (installation == null) {
                    return (null, null);
                }

                return (installation, this.LoadManifestIfFileExist(installation.BasePath));
            }

            // This branch loads the manifest from the install location first and then loads the
            // existing installation. Supposedly the manifest could contain a different
            // registry key to use.
            _log.LogOut("Install path is " + _installerSettings.GlobalOverrides.InstallPath + ". Loading manifest first");
            // In this branch a missing manifest also means no installation is looked up at all.
            m = this.LoadManifestIfFileExist(this._installerSettings.GlobalOverrides.InstallPath);
            if (m == null)
            {
                _log.LogOut("No manifest found, returning no existing install");
                return (null, null);
            }

            _log.LogOut("Manifest found, with registryKey " + m.RegistryKey);
            return (ExistingInstallation.FromRegistry(_installerSettings, m.RegistryKey), m);
        }

        /// <summary>
        /// Only a missing file or a missing directory turns into null. JSON errors, unknown step
        /// kinds and other I/O errors from the read propagate to the caller. Prerequisites are
        /// skipped, so the returned manifest's PreRequisites list is empty.
        /// </summary>
        private Manifest LoadManifestIfFileExist(string installDir)
        {
            try
            {
                var installerManifestJson = File.ReadAllText(Path.Combine(installDir, "installationmanifest.json"));
                return Manifest.FromJson(
                    this._logManager,
                    installerManifestJson,
                    skipPrerequisites: true,
                    installerSettings: _installerSettings);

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
