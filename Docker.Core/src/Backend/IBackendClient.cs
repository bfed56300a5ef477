/*
 * Declares the operations a client can ask the backend to perform. These cover engine lifecycle
 * per ContainerEngineMode, drive mounting and sharing, data-folder moves and VHDX sizing,
 * diagnostics gathering, daemon options, version packs, Kubernetes control, and app and disk-path
 * migration.
 */
using Docker.Core.Backend;
using Docker.Core.Mounting;

namespace Docker.Core.Backend
{
    public interface IBackendClient
    {
        int Version();
         
        void Start(ContainerEngineMode mode);
        void Restart(ContainerEngineMode mode);
        void Stop(ContainerEngineMode mode);
        void Destroy(ContainerEngineMode mode, bool keepVolume);

        void MigrateApp();

        /// <summary>
        /// Mount reports firewall, block and credential failures through its MountResult return
        /// value.
        /// </summary>
        MountResult Mount(ContainerEngineMode mode, string drive, Credential credential);
        void Unmount(ContainerEngineMode mode, string drive);

        void AfterStartCleanup(ContainerEngineMode mode);

        void NotifyLinuxStatus(ContainerEngineStatus status);

        string[] SharedDrives();
        void RemoveShare(string drive);

        bool MoveDataFolder(string oldPath, string newPath);
        /// <summary>
        /// Resizing takes the VHDX's physical path and reports success as a bool rather than
        /// throwing a result type.
        /// </summary>
        bool TryResizeMobyVhdx(string physicalPath, long newSize);
        long TryGetVhdxSize(string physicalPath);
        long TryGetVhdxCurrentSize(string vhdPath);

        void ChangeNamedPipe(string namedPipe);
        string GatherDiagnostics();
        void StopGatherDiagnostics();

        DaemonOptions GetDaemonOptions(ContainerEngineMode mode);

        void EnableVersionPack(string version);

        void ResetKubernetes();
        void StartKubernetes();
        void StopKubernetes();

        string MigrateDiskPath(string oldDiskPath);

        string GetFilesharingProtocol();
    }
}
