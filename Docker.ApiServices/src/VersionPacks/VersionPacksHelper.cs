using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Docker.ApiServices.StateMachines;
using Docker.Core;
using Docker.Core.VersionPacks;
using Newtonsoft.Json;

namespace Docker.ApiServices.VersionPacks
{
    /// <summary>
    /// Activated is true when the settings name this pack.
    /// </summary>
    public class VersionPack
    {
        public VersionPackManifest Manifest { get; set; }
        public bool Activated { get; set; }
    }

    /// <summary>
    /// The version packs installed under the machine's version-packs folder (each with its
    /// manifest.json); without any, the community edition has the one it ships. The active pack is
    /// the one the settings name; switching saves it and restarts the engine.
    /// </summary>
    public class VersionPacksHelper : IVersionPacksHelper
    {
        private readonly ISettingsLoader _settingsLoader;
        private readonly IEdition _edition;
        private readonly IComponentVersions _componentVersions;
        /// <summary>
        /// Stays null until SetEngines is called; switching packs before then only saves the
        /// setting.
        /// </summary>
        private IEngines _engines;

        public VersionPacksHelper(ISettingsLoader settingsLoader, IEdition edition, IComponentVersions componentVersions)
        {
            _settingsLoader = settingsLoader;
            _edition = edition;
            _componentVersions = componentVersions;
        }

        public static string Folder => Paths.FullPath(Paths.CommonApplicationData, "version-packs");

        public void SetEngines(IEngines engines)
        {
            _engines = engines;
        }

        public List<VersionPack> ListVersionPacks()
        {
            // Skips subfolders without manifest.json and manifests that are null or have no Name.
            // A malformed manifest throws. Results are sorted by Name.
            var manifests = Directory.Exists(Folder)
                ? Directory.GetDirectories(Folder)
                    .Select(d => Path.Combine(d, "manifest.json"))
                    .Where(File.Exists)
                    .Select(f => JsonConvert.DeserializeObject<VersionPackManifest>(File.ReadAllText(f)))
                    .Where(m => !string.IsNullOrEmpty(m?.Name))
                    .OrderBy(m => m.Name)
                    .ToList()
                : new List<VersionPackManifest>();
            // The shipped pack is added only when none is installed, the edition is not enterprise
            // and the shipped name is non-empty.
            if (manifests.Count == 0 && !_edition.IsEnterprise() && !string.IsNullOrEmpty(_componentVersions.VersionPack))
            {
                manifests.Add(new VersionPackManifest { Name = _componentVersions.VersionPack, Label = _componentVersions.VersionPack });
            }

            var active = _settingsLoader.Get().VersionPack;
            // The match is exact and case-sensitive. Several packs with the same name would all be
            // activated.
            return manifests.Select(m => new VersionPack { Manifest = m, Activated = m.Name == active }).ToList();
        }

        public VersionPack GetEnabledVersionPack()
        {
            // Returns null when no pack matches the setting.
            return ListVersionPacks().Find(p => p.Activated);
        }

        /// <summary>
        /// Throws for a pack that is not installed.
        /// </summary>
        public async Task EnableVersionPackAsync(string version)
        {
            // The name must match an installed pack exactly.
            if (ListVersionPacks().All(p => p.Manifest.Name != version))
            {
                throw new DockerException($"Version pack {version} is not installed");
            }
            // The setting is saved before the restart so the engine starts with the new pack.
            _settingsLoader.SaveChanges(s => s.VersionPack = version);
            if (_engines != null)
            {
                await _engines.StopAsync().ConfigureAwait(false);
                await _engines.StartAsync().ConfigureAwait(false);
            }
        }
    }
}
