using Docker.Core.Di;

namespace Docker.Core
{
    /// <summary>
    /// Paths of the bundled programs that depend on the edition or the version pack.
    /// </summary>
    [ImplementedBy(typeof(DynamicPaths))]
    public interface IDynamicPaths
    {
        string GetDockerExe();

        string GetKubectl();

        string GetWindowsDaemon(Settings settings);

        /// <summary>The Windows daemon bundled in the resources folder.</summary>
        string GetWindowsDaemon();

        string GetPkiFolder(Settings settings);

        string GetBuildkitd();

        string GetContainerd();

        string GetContainerdConfig();
    }
}
