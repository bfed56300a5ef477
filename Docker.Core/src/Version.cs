using System.Diagnostics;
using System.Reflection;

namespace Docker.Core
{
    /// <summary>
    /// The product version of the running program, read from its file version information.
    /// </summary>
    public class Version : IVersion
    {
        public Version()
        {
            // Falls back to this library's assembly when there is no entry assembly.
            var assembly = Assembly.GetEntryAssembly() ?? typeof(Version).Assembly;
            var info = FileVersionInfo.GetVersionInfo(assembly.Location);
            Major = info.FileMajorPart;
            Minor = info.FileMinorPart;
            Patch = info.FileBuildPart;
            BuildNumber = info.FilePrivatePart;
            // An empty product version falls back to the numeric parts, e.g. 4.30.0.
            Informational = string.IsNullOrEmpty(info.ProductVersion) ? $"{Major}.{Minor}.{Patch}" : info.ProductVersion;
        }

        public int Major { get; }
        public int Minor { get; }
        public int Patch { get; }
        public int BuildNumber { get; }
        public string Informational { get; }
        public OsVersion OsVersion { get; } = new OsVersion();

        /// <summary>
        /// Only a build number of 0 counts as local.
        /// </summary>
        public bool IsLocalBuild() => BuildNumber == 0;

        public override string ToString() => $"{Informational} ({BuildNumber})";
    }
}
