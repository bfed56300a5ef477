namespace Docker.Core.DiskUtils;

using System;
using System.IO;

/// <summary>
///     Disk management utilities
/// </summary>
public class DiskUtils
{
    /// <summary>
    ///     Creates a unique temporary file and returns its name
    /// </summary>
    /// <returns>The temporary file name</returns>
    public static string GetTempFileName()
    {
        // All temporary items share a DockerDesktop subfolder of the user temp path, created on
        // demand.
        var customTempFolder = Path.Combine(Path.GetTempPath(), "DockerDesktop");
        Directory.CreateDirectory(customTempFolder);
        // Returns a path only; the caller creates the file or folder. Removing the dot leaves an
        // 11-character name with no extension.
        return Path.Combine(customTempFolder, Path.GetRandomFileName().Replace(".", ""));
    }

    /// <summary>
    ///     Creates a unique temporary folder and returns its path
    /// </summary>
    /// <returns>The temporary folder path</returns>
    public static string CreateTempFolder()
    {
        var tempFileName = GetTempFileName();
        // Uses the generated name as a folder.
        Directory.CreateDirectory(tempFileName);
        return tempFileName;
    }
}
