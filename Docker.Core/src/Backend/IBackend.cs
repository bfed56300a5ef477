/*
 * Declares what a container engine backend offers its callers: version and status queries,
 * starting and stopping, drive sharing and mounting, feature installation, disk image sizing, data
 * moves and diagnostics. Most engine calls take a ContainerEngineMode that selects the engine they
 * act on. Start and Restart take the same settings, daemon options and credential.
 */
using HttpOverStream.NamedPipe;
using System;
using System.Net.Http;
using System.Collections.Concurrent;
using Docker.Core.Mounting;

namespace Docker.Core.Backend
{
    public interface IBackend
    {
        int Version();
        ContainerEngineStatus Status(ContainerEngineMode mode);
        void Start(ContainerEngineMode mode, Settings settings, DaemonOptions daemonOptions, Credential credential);
        void Restart(ContainerEngineMode mode, Settings settings, DaemonOptions daemonOptions, Credential credential);
        void Stop(ContainerEngineMode mode);
        void Destroy(Settings settings, ContainerEngineMode mode, bool keepVolume);
        void Uninstall(Settings settings);
        MountResult Mount(ContainerEngineMode mode, string drive, Credential credential, Settings settings);
        void Unmount(ContainerEngineMode mode, string drive);
        void AfterStartCleanup(ContainerEngineMode mode);
        void MigrateApp();
        string[] SharedDrives();
        void RemoveShare(string drive);
        Docker.Core.Features.Feature[] InstallFeatures(Docker.Core.Features.Feature[] features);
        bool MoveDataFolder(string oldPath, string newPath);
        /// <summary>
        /// Both Try methods take a physical file path and report their outcome by return value: a
        /// bool for the resize and a long for the size.
        /// </summary>
        bool TryResizeMobyVhdx(string physicalPath, long newSize);
        long TryGetVhdxSize(string physicalPath);
        void FastStartupRecover();
        string GatherDiagnostics();
        void StopGatherDiagnostics();
        void EnableVersionPack(string version, Settings settings);
    }
}
