/*
 * Defines the string action names, grouped into one nested class per area, each written as
 * area/action with exactly one slash. Kubernetes and Migration use static readonly fields. The
 * other groups use const, whose values are copied into calling assemblies at compile time, so
 * changing a const string means rebuilding those callers.
 */
namespace Docker.Core.Backend
{
    public partial class ActionNames
    {
        public static class Kubernetes
        {
            /// <summary>
            /// Because these are static readonly rather than const, callers read the values from
            /// this assembly at run time.
            /// </summary>
            public static readonly string Reset = "kubernetes/reset";
            public static readonly string Start = "kubernetes/start";
            public static readonly string Stop = "kubernetes/stop";
            public static readonly string ToggleSystemContainers = "kubernetes/toggle-system-containers";
        }

        public static class Migration
        {
            /// <summary>
            /// The -v5 suffix is part of the name, so any string meant to match this action must
            /// include it.
            /// </summary>
            public static readonly string MigrateDiskPath = "migration/migrate-disk-path-v5";
        }

        public static partial class App
        {
            public const string Version = "app/version";
            public const string Migrate = "app/migrate";
        }

        public static class Diagnostics
        {
            public const string Gather = "diagnostics/gather";
            public const string StopGather = "diagnostics/stop-gather";
        }

        public static class Disk
        {
            public const string Move = "disk/move";
            public const string Resize = "disk/resize";
            public const string GetSize = "disk/get-size";
        }

        public static partial class Engine
        {
            public const string Start = "engine/start";
            public const string Restart = "engine/restart";
            public const string Stop = "engine/stop";
            public const string Destroy = "engine/destroy";
            public const string AfterStartCleanup = "engine/after-start-cleanup";
            public const string NotifyLinuxStatus = "engine/notify-linux-status";
        }

        public static class FileSharing
        {
            public const string Mount = "filesharing/mount";
            public const string Unmount = "filesharing/unmount";
            public const string GetSharedDrives = "filesharing/get-shared-drives";
            public const string RemoveShare = "filesharing/remove-share";
            public const string GetProtocol = "filesharing/get-protocol";
        }

        public static partial class VersionPack
        {
            /// <summary>
            /// The area prefix here is version-packs, which differs from the class name
            /// VersionPack.
            /// </summary>
            public const string Enable = "version-packs/enable";
        }

    }
}
