using Docker.Core;
using Docker.InstallerCli.Credentials;
using Docker.InstallerCli.Wsl;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Docker.InstallerCli
{
    /// <summary>
    /// Run by the installer. -k terminates the app's WSL distros; -p prepares an update by
    /// unregistering the main distro, which the updated app deploys again, while the data distro
    /// stays; -u unregisters both distros and erases every credential the credential helper lists;
    /// -i links the bundled CLI plugins into the user's plugin folder. Each job works on the running
    /// user's own distros, credentials and folders, so --user (per-user installs) adds no limit.
    /// Exits 0 on success, 1 with the reason on standard error on failure, 2 on unknown arguments.
    /// </summary>
    public static class Program
    {
        private const string MainDistro = "docker-desktop";
        private static readonly string[] Flags = { "-k", "-p", "-u", "-i", "--user" };
        private static readonly ILogger _logger = new Logger(typeof(Program));

        public static int Main(string[] args)
        {
            Logger.Initialize(Paths.InstallLogFilename, ConsoleMode.Off);
            if (args.Length == 0 || args.Any(a => !Flags.Contains(a)))
            {
                Console.Error.WriteLine("Usage: InstallerCli [--user] [-k] [-p] [-u] [-i]");
                return 2;
            }

            try
            {
                RunAsync(args).GetAwaiter().GetResult();
                return 0;
            }
            catch (Exception e)
            {
                _logger.Error(e.ToString());
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        private static async Task RunAsync(string[] args)
        {
            _logger.Info("InstallerCli " + string.Join(" ", args));
            var wsl = new WslCommand();
            var distros = (await new WslDistroInfoProvider(wsl, new WindowsOsInfo()).GetAllWslDistrosAsync()).ToList();
            var ownDistros = distros.Select(d => d.Name)
                .Except(distros.WithoutDockerDesktopDistros().Select(d => d.Name)).ToList();

            if (args.Contains("-k"))
            {
                foreach (var name in ownDistros)
                {
                    await RunWslAsync(wsl, $"--terminate {name}", $"Failed to terminate distro {name}: ");
                }
            }
            if (args.Contains("-p") && ownDistros.Contains(MainDistro))
            {
                await RunWslAsync(wsl, $"--unregister {MainDistro}", $"Failed to unregister distro {MainDistro}: ");
            }
            if (args.Contains("-u"))
            {
                foreach (var name in ownDistros)
                {
                    await RunWslAsync(wsl, $"--unregister {name}", $"Failed to unregister distro {name}: ");
                }
                var credentials = new CredentialManager(new Cmd());
                foreach (var server in credentials.List().Keys)
                {
                    credentials.Erase(server);
                }
            }
            if (args.Contains("-i"))
            {
                SymlinkUtils.CreateHardLinksForCliPlugins(Paths.InResourcesDir("cli-plugins"), Paths.UserCliPluginsFolder);
            }
        }

        private static async Task RunWslAsync(IWslCommand wsl, string args, string errorPrefix)
        {
            _logger.Info("wsl " + args);
            var result = await wsl.RunShortLivedAsync(args).ConfigureAwait(false);
            result.LogAndThrowIfUnexpectedExitCode(errorPrefix, _logger);
        }
    }
}
