/*
 * Manages version packs: installing from an archive, enabling one with settings, uninstalling by
 * path or name (optionally forced), removing all, reading a manifest, listing installed packs and
 * checking a version.
 */
using System.Collections.Generic;
using Docker.Core;
using Docker.Core.Di;
using Docker.Core.VersionPacks;

namespace Docker.Backend.VersionPacks
{
    [ImplementedBy(typeof(VersionPacksManager))]
    public interface IVersionPacksManager
    {        
        VersionPackInstallResult InstallVersionPack(string archivePath);

        void EnableVersionPack(string version, Settings settings);

        string UninstallVersionPack(string pathOrName, bool force);

        void UninstallAll();

        VersionPackManifest GetVersionPackInfos(string pathOrName);

        List<string> GetInstalledVersionPacks();

        void CheckVersionPack(string version);
    }
}
