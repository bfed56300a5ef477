/*
 * Declares preparing a destination directory before a distro is imported, bound to
 * WSL2DistroDirCleanup.
 */
using Docker.Core.Di;

namespace Docker.Engines.WSL2
{
    [ImplementedBy(typeof(WSL2DistroDirCleanup))]
    public interface IWSL2DistroDirCleanup
    {
        void PrepareDir(string destinationDir);
    }
}
