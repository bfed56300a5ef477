using System;

namespace Docker.Core.backend
{
    /// <summary>
    /// These strings are the action names the service routes on, so both sides must use the same
    /// values.
    /// </summary>
    public class ActionNames
    {
        /// <summary>
        /// These members are static readonly fields rather than constants, so they cannot appear in
        /// switch case labels or attribute arguments.
        /// </summary>
        static public class Kubernetes
        {
            static public readonly string Reset = "kubernetes/reset";
            static public readonly string Start = "kubernetes/start";
            static public readonly string Stop = "kubernetes/stop";

            static public readonly string ToggleSystemContainers = "kubernetes/toggle-system-containers";
        }

        static public class Migration
        {
            /// <summary>
            /// The name carries a version suffix, so changing it makes the action a different one.
            /// </summary>
            static public readonly string MigrateDiskPath = "migration/migrate-disk-path-v5";
        }
        /// <summary>
        /// These are compile-time constants, so callers in other assemblies keep the old value
        /// until they are rebuilt.
        /// </summary>
        static public class App
        {
            public const string Version = "app/version";
            public const string Migrate = "app/migrate";
            public const string InstallFeatures = "app/install-features";
        }

        static public class Diagnostics
        {
            public const string Gather = "diagnostics/gather";
            public const string StopGather = "diagnostics/stop-gather";
        }

        static public class Disk
        {
            public const string Move = "disk/move";
            public const string Resize = "disk/resize";
            public const string GetSize = "disk/get-size";
        }

        static public class Engine
        {
            public const string Status = "engine/status";
            public const string Start = "engine/start";
            public const string Restart = "engine/restart";
            public const string Stop = "engine/stop";
            public const string Destroy = "engine/destroy";
            public const string AfterStartCleanup = "engine/after-start-cleanup";
        }

        static public class FileSharing
        {
            public const string Mount = "filesharing/mount";
            public const string Unmount = "filesharing/unmount";
            public const string GetSharedDrives = "filesharing/get-shared-drives";
            public const string RemoveShare = "filesharing/remove-share";
        }

        /// <summary>
        /// The prefix here is "version-packs" while the class name is singular; the string, not the
        /// class name, is what is matched.
        /// </summary>
        static public class VersionPack
        {
            public const string Install = "version-packs/install";
            public const string Enable = "version-packs/enable";
            public const string RegisterFileAssociation = "version-packs/register-file-association";
        }
    }
}
