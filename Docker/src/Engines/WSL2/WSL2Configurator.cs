/*
 * Builds the arguments that bootstrap the WSL 2 engine. It writes the CA bundle first, then starts
 * from the default base ISO, the docker.tar in the resources directory and the community CLI ISO.
 * On Enterprise it replaces the tar and CLI ISO with the ones from the selected version pack and
 * adds a version-pack name argument. Every path is turned into its in-distro mount form by
 * ToWslPath, and ToWSLArgs assembles the final command line.
 */
using System.IO;
using Docker.Core;

namespace Docker.Engines.WSL2
{
    public class WSL2Configurator : IWSL2Configurator
    {
        private readonly ICABundleProvider _caBundleProvider;
        private readonly IEdition _edition;

        public WSL2Configurator(ICABundleProvider caBundleProvider, IEdition edition)
        {
            _caBundleProvider = caBundleProvider;
            _edition = edition;
        }

        public WSL2Configuration PrepareConfiguration(Settings settings)
        {
            _caBundleProvider.Write(settings);

            var isoToMount = Paths.WslBaseLinuxkitIso;
            var versionPackTar = Paths.InResourcesDir("docker.tar");
            var additionalArgs = string.Empty;
            var cliIso = Paths.WslCommunityCLIIso;

            // The base image ISO stays the same on every edition; only the tar, the CLI ISO and
            // the extra argument change.
            if (_edition.IsEnterprise())
            {
                versionPackTar = Paths.VersionPackTar(settings.VersionPack);
                cliIso = Paths.VersionPackWSLCliIso(settings.VersionPack);
                additionalArgs = "--version-pack-name \"" + settings.VersionPack + "\"";
            }

            return new WSL2Configuration
            {
                AdditionalArgs = additionalArgs,
                BaseImageIso = ToWslPath(isoToMount),
                CliIso = ToWslPath(cliIso),
                VersionPackTar = ToWslPath(versionPackTar)
            };
        }

        /// <summary>
        /// Expects a drive-letter path. For example, "C:\Res\a.iso" keeps "c" as the drive and
        /// "\Res\a.iso" as the rest, and becomes "/mnt/host/c/Res/a.iso"; Substring(2) drops the
        /// drive letter and colon.
        /// </summary>
        public static string ToWslPath(string windowsPath)
        {
            var fullPath = Path.GetFullPath(windowsPath);
            var driveLetter = fullPath.Substring(0, 1).ToLowerInvariant();
            var pathWithoutDrive = fullPath.Substring(2);
            var pathWithForwardSlashes = pathWithoutDrive.Replace('\\', '/');
            return "/mnt/host/" + driveLetter + pathWithForwardSlashes;
        }
    }

    public class WSL2Configuration
    {
        public string BaseImageIso { get; set; }

        public string VersionPackTar { get; set; }

        public string CliIso { get; set; }

        public string AdditionalArgs { get; set; }

        /// <summary>
        /// Each path is wrapped in double quotes so that spaces survive. When AdditionalArgs is
        /// empty, the command ends with a trailing space.
        /// </summary>
        public string ToWSLArgs()
        {
            return $"-d docker-desktop -u root -e wsl-bootstrap run --base-image \"{BaseImageIso}\" --version-pack \"{VersionPackTar}\" " +
                   $"--cli-iso \"{CliIso}\" " +
                   $"{AdditionalArgs}";
        }
    }
}
