/*
 * Reads the four-part file version from an executable's version resource so that two plugin
 * binaries can be compared.
 */
using System.Diagnostics;

namespace Docker.Core
{
    /// <summary>
    /// The file version of a CLI plugin executable.
    /// </summary>
    public class CliPluginVersion
    {
        private readonly System.Version _version;

        public CliPluginVersion(string exePath)
        {
            var info = FileVersionInfo.GetVersionInfo(exePath);
            _version = new System.Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        }

        public bool IsOlderThan(CliPluginVersion other) => _version < other._version;
    }
}
