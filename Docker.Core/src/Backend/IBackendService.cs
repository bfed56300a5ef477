/*
 * Declares the backend's service-side operations. Unlike IBackendClient, Destroy, Mount and
 * EnableVersionPack also take the Settings, and Start and Restart take Settings, DaemonOptions and
 * a Credential. It adds Uninstall and has no Kubernetes, shared-drive listing, named-pipe,
 * daemon-options or disk-path migration members.
 */
using System;
using Docker.Core.Backend;
using Docker.Core.Mounting;
using Docker.Core.Di;

namespace Docker.Core.Backend
{
   
    public interface IBackendService
    {
        int Version();

        void Start(ContainerEngineMode mode,
                   Settings settings,
                   DaemonOptions daemonOptions,
                   Credential credential);

        void Restart(ContainerEngineMode mode,
                     Settings settings,
                     DaemonOptions daemonOptions,
                     Credential credential);

        void Stop(ContainerEngineMode mode);
        /// <summary>
        /// Settings comes before mode here, while IBackendClient.Destroy takes mode first.
        /// </summary>
        void Destroy(Settings settings, ContainerEngineMode mode, bool keepVolume);
        void Uninstall(Settings settings);

        MountResult Mount(ContainerEngineMode mode, string drive, Credential credential, Settings settings);
        void Unmount(ContainerEngineMode mode, string drive);

        void AfterStartCleanup(ContainerEngineMode mode);

        void MigrateApp();

        void NotifyLinuxStatus(ContainerEngineStatus status);
        void RemoveShare(string drive);

        bool MoveDataFolder(string oldPath, string newPath);

        bool TryResizeMobyVhdx(string physicalPath, long newSize);

        long TryGetVhdxSize(string physicalPath);

        string GatherDiagnostics();
        void StopGatherDiagnostics();

        void EnableVersionPack(string version, Settings settings);

        string GetFilesharingProtocol();
    }
}
