using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Docker.Core;
using Docker.Core.VersionPacks;
using Newtonsoft.Json;
using SymlinkUtils = Docker.Backend.Utils.SymlinkUtils;

namespace Docker.Backend.VersionPacks
{
    /// <summary>
    /// Version packs live in the version-packs folder of the machine-wide data folder, one folder
    /// each, named as its manifest.json says, with its command-line programs in bin. The enabled
    /// pack is the one whose programs are linked into the machine-wide bin folder.
    /// </summary>
    public class VersionPacksManager : IVersionPacksManager
    {
        private const string ManifestFileName = "manifest.json";

        private readonly ILogger _logger = new Logger(typeof(VersionPacksManager));

        private static string VersionPacksRoot => Paths.FullPath(Paths.CommonApplicationData, "version-packs");

        private static string BinFolder(string versionPackFolder) => Path.Combine(versionPackFolder, "bin");

        /// <summary>
        /// Unpacks a zip archive beside the installed packs, then puts it in place of any pack of
        /// the same name.
        /// </summary>
        public VersionPackInstallResult InstallVersionPack(string archivePath)
        {
            var staging = Path.Combine(VersionPacksRoot, "." + Guid.NewGuid().ToString("N"));
            try
            {
                ZipFile.ExtractToDirectory(archivePath, staging);
                var manifest = ReadManifest(staging);
                var target = Paths.VersionPackFolder(manifest.Name);
                var replaced = Directory.Exists(target);
                if (replaced)
                {
                    Directory.Delete(target, true);
                }

                Directory.Move(staging, target);
                _logger.Info($"Installed version pack {manifest.Name} from {archivePath}");
                return new VersionPackInstallResult { Manifest = manifest, Replaced = replaced };
            }
            finally
            {
                if (Directory.Exists(staging))
                {
                    Directory.Delete(staging, true);
                }
            }
        }

        /// <summary>
        /// Removes the links of the other packs, then links this pack's programs. The settings,
        /// with the administrator's locked values applied, are not needed to switch the links.
        /// </summary>
        public void EnableVersionPack(string version, Settings settings)
        {
            CheckVersionPack(version);
            var others = GetInstalledVersionPacks()
                .Where(name => name != version)
                .Select(name => BinFolder(Paths.VersionPackFolder(name)))
                .ToList();
            SymlinkUtils.UninstallHardLinks(Paths.BinSymlinkFolder, others, false, false);
            SymlinkUtils.CreateHardLinksForExecutables(BinFolder(Paths.VersionPackFolder(version)), Paths.BinSymlinkFolder, true);
            _logger.Info($"Enabled version pack {version}");
        }

        /// <summary>
        /// Removes a pack and its links, and returns its name. Without force, a pack whose manifest
        /// can't be read is refused; with force, its folder name stands for its name.
        /// </summary>
        public string UninstallVersionPack(string pathOrName, bool force)
        {
            var folder = FolderOf(pathOrName);
            if (!Directory.Exists(folder))
            {
                throw new DockerException($"Version pack {pathOrName} is not installed");
            }

            string name;
            try
            {
                name = ReadManifest(folder).Name;
            }
            catch (Exception) when (force)
            {
                name = Path.GetFileName(folder);
            }

            SymlinkUtils.UninstallHardLinks(Paths.BinSymlinkFolder, new List<string> { BinFolder(folder) }, false, false);
            Directory.Delete(folder, true);
            _logger.Info($"Uninstalled version pack {name}");
            return name;
        }

        public void UninstallAll()
        {
            foreach (var name in GetInstalledVersionPacks())
            {
                UninstallVersionPack(name, true);
            }
        }

        /// <summary>Reads the manifest of a pack folder, of a zip archive, or of an installed pack.</summary>
        public VersionPackManifest GetVersionPackInfos(string pathOrName)
        {
            if (File.Exists(pathOrName))
            {
                using (var archive = ZipFile.OpenRead(pathOrName))
                using (var reader = new StreamReader((archive.GetEntry(ManifestFileName) ?? throw new DockerException($"{pathOrName} holds no {ManifestFileName}")).Open()))
                {
                    return JsonConvert.DeserializeObject<VersionPackManifest>(reader.ReadToEnd());
                }
            }

            return ReadManifest(FolderOf(pathOrName));
        }

        public List<string> GetInstalledVersionPacks()
        {
            if (!Directory.Exists(VersionPacksRoot))
            {
                return new List<string>();
            }

            return Directory.GetDirectories(VersionPacksRoot)
                .Select(Path.GetFileName)
                .Where(name => !name.StartsWith("."))
                .ToList();
        }

        /// <summary>Throws unless the pack is installed with a manifest of its own name.</summary>
        public void CheckVersionPack(string version)
        {
            var folder = Paths.VersionPackFolder(version);
            if (!File.Exists(Path.Combine(folder, ManifestFileName)))
            {
                throw new DockerException($"Version pack {version} is not installed");
            }

            var manifest = ReadManifest(folder);
            if (manifest.Name != version)
            {
                throw new DockerException($"Version pack folder {version} holds version pack {manifest.Name}");
            }
        }

        private static string FolderOf(string pathOrName) =>
            Directory.Exists(pathOrName) ? Path.GetFullPath(pathOrName) : Paths.VersionPackFolder(pathOrName);

        private static VersionPackManifest ReadManifest(string folder)
        {
            var manifest = JsonConvert.DeserializeObject<VersionPackManifest>(File.ReadAllText(Path.Combine(folder, ManifestFileName)));
            if (string.IsNullOrEmpty(manifest?.Name))
            {
                throw new DockerException($"The version pack manifest in {folder} has no name");
            }

            return manifest;
        }
    }
}
