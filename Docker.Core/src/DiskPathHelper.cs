/*
 * Works out and checks the path of the Docker Desktop virtual disk. Enterprise editions place the
 * disk in a subfolder named after the version pack; other editions keep it directly in the data
 * folder. Paths supplied from outside pass character, extension and, for enterprise, file-name
 * checks before being returned.
 */
using System.IO;

namespace Docker.Core {
  public class DiskPathHelper : IDiskPathHelper {
    public static readonly string VhdxName = "DockerDesktop.vhdx";

    private readonly IEdition _edition;

    public DiskPathHelper(IEdition edition) {
      _edition = edition;
    }
    public string GetDiskPath(Settings settings) {
      var dataFolder = settings.DataFolder;
      var versionPack = settings.VersionPack;

      return GetDiskPath(dataFolder, versionPack);
    }

    public string GetDiskPath(string dataFolder, string versionPack) {
      var subfolder = "";
      if (_edition.IsEnterprise()) {
        subfolder = versionPack;
      }


      // Path.Combine skips the empty subfolder, so data folder D:\data gives
      // D:\data\DockerDesktop.vhdx for community and D:\data\p1\DockerDesktop.vhdx for enterprise
      // with pack "p1".
      return Path.Combine(dataFolder, subfolder, VhdxName);
    }

    string ValidateFilePath(string path) {
      string newPath = Path.GetFullPath(path);
      // Quotes and semicolons are rejected after GetFullPath has made the path absolute.
      char[] invalidPathChars = new char[] { '"', '\'', ';' };

      if (newPath.IndexOfAny(invalidPathChars) != -1) {
        throw new DockerException("Invalid path");
      }

      return newPath;
    }

    public string GetValidatedDiskPath(string path) {
      string newPath = ValidateFilePath(path);
      var diskFileInfo = new FileInfo(newPath);

      // The extension check ignores case, so ".VHDX" passes.
      if (diskFileInfo.Extension.ToLower() != ".vhdx") {
        throw new DockerException("Invalid disk");
      }

      if (_edition.IsEnterprise() && diskFileInfo.Name != VhdxName) {
        throw new DockerException("Invalid disk");
      }

      return newPath;
    }

    public long GetDiskSize(Settings settings) {
      var diskPath = GetDiskPath(settings);
      var fi = new FileInfo(diskPath);

      // -1 signals that no disk file exists, distinct from a zero-length file.
      return !fi.Exists ? 
        -1L : 
        fi.Length;
    }
  }
}
