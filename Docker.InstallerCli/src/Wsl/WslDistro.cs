/*
 * Describes one WSL distribution as listed by the WSL tool. LINQ filters keep distros of WSL
 * version 2 or later, drop the two docker-desktop distros by exact name, and pick the default one.
 */
using System.Collections.Generic;
using System.Linq;

namespace Docker.InstallerCli.Wsl
{
    public struct WslDistro
    {
        public string Name { get; set; }
        public bool IsDefault { get; set; }
        public int WslVersion { get; set; }
        public string State { get; set; }
    }

    public static class WslDistroExtensions
    {
        public static IEnumerable<WslDistro> WithWsl2PlusOnly(this IEnumerable<WslDistro> source)
        {
            return source.Where(d => d.WslVersion >= 2);
        }

        public static IEnumerable<WslDistro> WithoutDockerDesktopDistros(this IEnumerable<WslDistro> source)
        {
            return source.Where(d => d.Name != "docker-desktop" && d.Name != "docker-desktop-data");
        }

        /// <summary>
        /// Returns null rather than a default struct when no distro is marked as default; if
        /// several are marked, the first wins.
        /// </summary>
        public static WslDistro? Default(this IEnumerable<WslDistro> source)
        {
            return source.Where(d => d.IsDefault)
                .Select(d => (WslDistro?)d)
                .FirstOrDefault();
        }
    }
}
