/*
 * Gives per-user Docker folders under roaming and local AppData, along with the settings and
 * install-log file paths inside them. Each read of a folder property creates the folder if it is
 * missing, so callers can write there without checking. FullPath combines its parts and normalizes
 * them to an absolute path.
 */
using System.IO;

namespace CommunityInstaller
{
    public static class Paths
    {
        public static string LocalRoamingApplicationData => EnsureDirectoryIsCreated(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Docker"));
        public static string LocalApplicationData => EnsureDirectoryIsCreated(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Docker"));

        public static string SettingsJson => Paths.FullPath(LocalRoamingApplicationData, "settings.json");
        public static string LogFile => Paths.FullPath(LocalApplicationData, "install-log.txt");

        public static string EnsureDirectoryIsCreated(string directoryPath)
        {
            // DirectoryInfo.Create does nothing when the folder already exists.
            new DirectoryInfo(directoryPath).Create();
            return directoryPath;
        }

        public static string FullPath(params string[] args)
        {
            return Path.GetFullPath(Path.Combine(args));
        }
    }
}
