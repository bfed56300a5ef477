/*
 * Pairs a query returning a data-root path string with a Destroy call taking one.
 */
using Docker.Core.Di;

namespace Docker.Core.WindowsDaemon
{
    [ImplementedBy(typeof(WindowsContainersDestroyer))]
    public interface IWindowsContainersDestroyer
    {
        string GetManagedDataRoot();
        void Destroy(string dataRoot);
    }
}
