/*
 * Sets up and tears down the main and data WSL distros through IWslCommand. Provisioning first
 * lists the registered distros by name. Any distro stuck in "installing" is unregistered and
 * dropped from that list; any other existing distro is terminated. The main distro is reused only
 * when its bootstrap version matches channel-build; otherwise it is unregistered, re-imported and
 * stamped with that version. The data distro is imported only if it is absent. Unprovisioning
 * terminates both, unregisters the main distro, and unregisters the data distro unless keepData is
 * set. Every command result goes through LogAndThrowIfUnexpectedExitCode, so one failure aborts
 * the remaining steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Docker.ApiServices.WSL2;
using Docker.Core;

namespace Docker.Engines.WSL2
{
    public class WSL2Provisioning : IWSL2Provisioning
    {
        private readonly IWslCommand _wslCommand;
        private readonly IVersion _version;
        private readonly IChannel _channel;
        private readonly IWSL2DistroDirCleanup _distroDirCleanup;
        private readonly IWslDistroInfoProvider _distroInfoProvider;
        private readonly ILogger _logger = new Logger(typeof(WSL2Provisioning));

        public WSL2Provisioning(IWslCommand wslCommand, IVersion version, IChannel channel, IWSL2DistroDirCleanup distroDirCleanup, IWslDistroInfoProvider distroInfoProvider)
        {
            _wslCommand = wslCommand;
            _version = version;
            _channel = channel;
            _distroDirCleanup = distroDirCleanup;
            _distroInfoProvider = distroInfoProvider;
        }

        /// <summary>
        /// Keyed by distro name; ToDictionary throws if two entries share a name.
        /// </summary>
        private async Task<Dictionary<string, WslDistro>> ListDistrosAsync()
        {
            var distrosList = await _distroInfoProvider.GetAllWslDistrosAsync().ConfigureAwait(false);
            return distrosList.ToDictionary(d => d.Name);
        }

        public async Task ProvisionAsync(string dataDir, CancellationToken cancelToken)
        {
            var distros = await ListDistrosAsync().ConfigureAwait(false);
            if (distros.TryGetValue(DistroNames.Main, out var mainDistro))
            {
                // The comparison ignores case. Removing the entry from the local map makes the
                // later checks treat this distro as absent, so it is imported again below.
                if (mainDistro.State.ToLowerInvariant() == "installing")
                {
                    await UnregisterDistroAsync(DistroNames.Main).ConfigureAwait(false);
                    distros.Remove(DistroNames.Main);
                }
                else
                {
                    // A registered distro is stopped before its version is checked or it is
                    // replaced.
                    await TerminateDistroAsync(DistroNames.Main).ConfigureAwait(false);
                }
            }

            if (distros.TryGetValue(DistroNames.Data, out var dataDistro))
            {
                if (dataDistro.State.ToLowerInvariant() == "installing")
                {
                    await UnregisterDistroAsync(DistroNames.Data).ConfigureAwait(false);
                    distros.Remove(DistroNames.Data);
                }
                else
                {
                    await TerminateDistroAsync(DistroNames.Data).ConfigureAwait(false);
                }
            }

            _logger.Info("Checking docker-desktop");
            // Returns false when main is absent or was just unregistered; either way it is
            // imported fresh and stamped.
            var mainDistroUpToDate = await UnregisterMainDistroIfNotUpToDateAsync(distros);
            if (!mainDistroUpToDate)
            {
                var mainDistroDir = Paths.DefaultWslDistroDir;
                await DeployDistroAsync(DistroNames.Main, Paths.WslBootstrappingDistroPath, mainDistroDir).ConfigureAwait(false);
                // Stamping the expected version lets the next ProvisionAsync find a match and skip
                // the re-import.
                var result = await _wslCommand.RunShortLivedAsync($"-d docker-desktop -u root -e wsl-bootstrap version set \"{ExpectedBootstrapVersion}\"").ConfigureAwait(false);
                result.LogAndThrowIfUnexpectedExitCode("Failed to set version to docker-desktop: ", _logger);
            }

            _logger.Info("Checking docker-desktop-data");
            // An existing data distro is never replaced here, so its contents survive; dataDir is
            // used only for a fresh import.
            if (!distros.ContainsKey(DistroNames.Data))
            {
                await DeployDistroAsync(DistroNames.Data, Paths.WslDataDistroPath, dataDir).ConfigureAwait(false);
            }
        }

        public async Task UnprovisionAsync(bool keepData)
        {
            // Terminates both distros, then lists again before unregistering.
            await TerminateDistrosAsync().ConfigureAwait(false);

            var distros = await ListDistrosAsync().ConfigureAwait(false);
            if (distros.ContainsKey(DistroNames.Main))
            {
                await UnregisterDistroAsync(DistroNames.Main).ConfigureAwait(false);
            }

            // With keepData true, the data distro stays registered, so a later ProvisionAsync
            // reuses it.
            if (!keepData && distros.ContainsKey(DistroNames.Data))
            {
                await UnregisterDistroAsync(DistroNames.Data).ConfigureAwait(false);
            }
        }

        public async Task<bool> IsMainDistroDeployedAsync()
        {
            var distros = await ListDistrosAsync().ConfigureAwait(false);
            return distros.ContainsKey(DistroNames.Main);
        }

        public async Task TerminateDistrosAsync()
        {
            var distros = await ListDistrosAsync().ConfigureAwait(false);
            if (distros.ContainsKey(DistroNames.Main))
            {
                await TerminateDistroAsync(DistroNames.Main).ConfigureAwait(false);
            }

            if (distros.ContainsKey(DistroNames.Data))
            {
                await TerminateDistroAsync(DistroNames.Data).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// For example, a channel named "stable" with build number 123 gives "stable-123".
        /// </summary>
        private string ExpectedBootstrapVersion => $"{_channel.Name}-{_version.BuildNumber}";

        /// <summary>
        /// Returns true only if main exists, the version command exits with 0, this is not a local
        /// build, and the trimmed stdout equals the expected version. Local builds therefore always
        /// re-deploy. An absent distro returns false without any command being run.
        /// </summary>
        private async Task<bool> UnregisterMainDistroIfNotUpToDateAsync(Dictionary<string, WslDistro> existingDistros)
        {
            if (!existingDistros.ContainsKey(DistroNames.Main))
            {
                return false;
            }

            var checkVersionResult = await _wslCommand.RunShortLivedAsync("-d docker-desktop -u root -e wsl-bootstrap version").ConfigureAwait(false);
            if (checkVersionResult.ExitCode == 0 && !_version.IsLocalBuild() && checkVersionResult.Stdout.Trim() == ExpectedBootstrapVersion)
            {
                return true;
            }

            await UnregisterDistroAsync(DistroNames.Main).ConfigureAwait(false);
            return false;
        }

        private async Task TerminateDistroAsync(string name)
        {
            var result = await _wslCommand.RunShortLivedAsync($"--terminate {name}").ConfigureAwait(false);
            result.LogAndThrowIfUnexpectedExitCode("Failed to terminate distro: ", _logger);
        }

        private async Task UnregisterDistroAsync(string name)
        {
            var result = await _wslCommand.RunShortLivedAsync($"--unregister {name}").ConfigureAwait(false);
            result.LogAndThrowIfUnexpectedExitCode("Failed to unregister distro: ", _logger);
        }

        /// <summary>
        /// The destination is emptied first, then wsl imports the source as a WSL 2 distro; both
        /// paths are quoted so that spaces survive.
        /// </summary>
        private async Task DeployDistroAsync(string name, string source, string destinationDir)
        {
            _logger.Info($"deploying WSL distro {name} to {destinationDir}");
            _distroDirCleanup.PrepareDir(destinationDir);

            var result = await _wslCommand.RunShortLivedAsync($"--import {name} \"{destinationDir}\" \"{source}\" --version 2").ConfigureAwait(false);
            result.LogAndThrowIfUnexpectedExitCode($"Failed to deploy distro {name} to {destinationDir}: ", _logger);
        }
    }
}
