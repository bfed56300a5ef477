/*
 * Logs the local user out of the Docker CLI: each registry under auths in the client config is
 * erased from the desktop credential helper, then the config file is deleted.
 */
using Docker.Core;
using Docker.Core.Cli;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.IO;

namespace Docker.ApiServices
{
    public class LocalUserCleanup
    {
        private readonly ICliOptionsLoader _cliOptionsLoader;

        public LocalUserCleanup(ICliOptionsLoader cliOptionsLoader)
        {
            _cliOptionsLoader = cliOptionsLoader;
        }

        public void Proceed()
        {
            LogoutFromDockerCli();
        }

        private void LogoutFromDockerCli()
        {
            if (File.Exists(Paths.DockerClientConfigFile))
            {
                CliOptions config = _cliOptionsLoader.Get();
                // The keys come from the config, so erasing must finish before the file is
                // deleted; when there is no config file, nothing is erased.
                foreach (var auth in config.Auths)
                {
                    ProcessStartInfo processInfo = new ProcessStartInfo
                    {
                        Arguments = "erase",
                        FileName = Paths.DockerCredentialDesktop,
                        RedirectStandardInput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    // Each key is written as one line to the helper's standard input, which is
                    // then closed to end the input. The helper is awaited before the next one
                    // starts.
                    using (Process process = Process.Start(processInfo))
                    {
                        process.StandardInput.WriteLine(auth.Key);
                        process.StandardInput.Close();
                        process.WaitForExit();
                    }
                }

                File.Delete(Paths.DockerClientConfigFile);
            }
        }
    }
}
