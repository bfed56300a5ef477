/*
 * Resolves paths of bundled executables and folders, choosing by edition. Community installs use
 * the resources folder or local application data; enterprise installs use version pack folders.
 * The docker client comes from the bin symlink folder in every edition, and containerd, buildkitd
 * and the parameterless daemon lookup come only from resources.
 */
using System.IO;
using System.Linq;

namespace Docker.Core {
  public class DynamicPaths : IDynamicPaths {
    private readonly IEdition _edition;

    public DynamicPaths(IEdition edition) {
      _edition = edition;
    }

    public string GetDockerExe() {
      return InVersionPack("docker.exe");
    }

    public string GetKubectl() {
      return EditionDependant(
        InResourcePath("bin", "kubectl.exe"),
        InVersionPack("kubectl.exe")
      );
    }

    public string GetWindowsDaemon(Settings settings) {
      return EditionDependant(
        InResourcePath("dockerd.exe"),
        InVersionPackWindowsEngine(settings, "dockerd.exe")
      );
    }

    /// <summary>
    /// Unlike the overload above, this ignores edition and returns the resources copy.
    /// </summary>
    public string GetWindowsDaemon() {
      return InResourcePath("dockerd.exe");
    }

    public string GetContainerd() {
      return InResourcePath("containerd.exe");
    }

    /// <summary>
    /// The shipped config names the default install root; WindowsContainerd patches it when the
    /// program lives elsewhere.
    /// </summary>
    public string GetContainerdConfig() {
      return InResourcePath("containerd-config.toml");
    }

    public string GetBuildkitd() {
      return InResourcePath("buildkitd.exe");
    }

    public string GetPkiFolder(Settings settings) {
      // The pki folder is created if missing before its path is returned; enterprise keeps one per
      // version pack under local application data.
      return EnsureDirectoryExists(EditionDependant(
        Paths.FullPath(Paths.LocalApplicationData, "pki"),
        InUserSpecificVersionPackFolder(settings.VersionPack, "pki")
      ));
    }

    /// <summary>
    /// Any edition other than enterprise takes the community path.
    /// </summary>
    string EditionDependant(string communityPath, string enterprisePath) =>
      !_edition.IsEnterprise() ? communityPath : enterprisePath;

    /// <summary>
    /// The resources root is put before the given segments, so ("bin", "kubectl.exe") is joined by
    /// Paths.FullPath as ResourcesPath, bin, kubectl.exe.
    /// </summary>
    string InResourcePath(params string[] args) => Paths.FullPath(new[] {
      Paths.ResourcesPath,
    }.Concat(args).ToArray());

    string InVersionPack(string path) => Path.Combine(Paths.BinSymlinkFolder, path);
    string InVersionPackWindowsEngine(Settings settings, string path) => Path.Combine(Paths.VersionPackFolder(settings.VersionPack), "windows", "engine", path);
    string InUserSpecificVersionPackFolder(string versionPack, string path) => Paths.FullPath(Paths.LocalApplicationData, "version-packs", versionPack, path);

    private string EnsureDirectoryExists(string directoryPath) {
      // DirectoryInfo.Create does nothing when the directory already exists, so repeated calls are
      // harmless.
      new DirectoryInfo(directoryPath).Create();
      return directoryPath;
    }
}
}
