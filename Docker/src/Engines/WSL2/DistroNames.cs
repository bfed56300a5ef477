/*
 * Names of the main and data WSL distros, used for listing, terminating and unregistering them.
 */
namespace Docker.Engines.WSL2
{
    internal static class DistroNames
    {
        public const string Main = "docker-desktop";
        public const string Data = "docker-desktop-data";
    }
}
