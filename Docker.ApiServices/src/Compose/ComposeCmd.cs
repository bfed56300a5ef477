/*
 * Asks the docker CLI for its Compose version through the injected ICmd and reduces the output to
 * the bare version text.
 */
using Docker.Core;

namespace Docker.ApiServices.Compose
{
    public class ComposeCmd : IComposeCmd
    {
        private readonly ICmd _cmd;

        public ComposeCmd(ICmd cmd)
        {
            _cmd = cmd;
        }

        public string GetComposeVersion()
        {
            var args = "compose version";
            try {
                var result = _cmd.Run("docker", args, 0);
                // The fixed prefix is removed and the rest trimmed, so only the version text is
                // left; any exception, from the run or a null output, returns an empty string.
                var str = (result.StandardOutput).Replace("Docker Compose version", "");
                return str.Trim();
            }
            catch
            {
                return "";
            }
        }

    }
}
