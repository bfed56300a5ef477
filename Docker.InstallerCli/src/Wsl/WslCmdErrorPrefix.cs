/*
 * Holds a shared message prefix for failing to deploy a distro.
 */
namespace Docker.InstallerCli.Wsl
{
    public static class WslCmdErrorPrefix {
        public const string CannotDeployDockerDistro = "Failed to deploy distro";
    }
}
