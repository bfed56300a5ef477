/*
 * Groups the filesystem operations behind a Windows containers teardown: path existence and
 * checks, permission repair, and separate deletions for classic artifacts, data-root entries,
 * containerd and buildkitd roots, and managed config.
 */
namespace Docker.Core.WindowsDaemon
{
    public interface IWindowsContainersDestroyOperations
    {
        bool PathExists(string path);

        void CheckPath(string path);

        void FixPermissions(string path);

        void DeleteClassicArtifacts(string root);

        void DeleteDataRootEntries(string root, string keepPath);

        void DeleteContainerdRoot(string root);

        void DeleteBuildkitdRoot(string root);

        void DeleteManagedConfig(string path);
    }
}
