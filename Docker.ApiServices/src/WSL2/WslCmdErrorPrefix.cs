/*
 * Shared string constant for the failed distro deployment message.
 */
namespace Docker.ApiServices.WSL2
{
    public static class WslCmdErrorPrefix
    {
        public const string CannotDeployDockerDistro = "Failed to deploy distro";
    }
}
