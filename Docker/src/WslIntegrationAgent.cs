/*
 * Supervises one WSL distro's integration by running the distro proxy in a loop and using its exit
 * code to decide whether to relaunch it, prompt the user, or drop the distro from the saved
 * integrated list and stop. Kill cancels the loop and stops the proxy. TriggerRestart sets a flag
 * under _syncLock and stops only the proxy, so the loop relaunches it with freshly read settings
 * and no prompt. MergeKubeconfig and RestoreBindMounts are one-shot proxy calls. Proxy output and
 * errors go to this agent's logger stream.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Docker.ApiServices.UserPrompts;
using Docker.ApiServices.WSL2;
using Docker.Core;
using Docker.Core.Cli;
using Docker.WPF;

namespace Docker
{
    public class WslIntegrationAgent
    {
        private readonly ICmd _cmd;

        private readonly ISettingsLoader _settingsLoader;

        private readonly IDynamicPaths _paths;

        private readonly IWslDistroInfoProvider _wslDistroInfoProvider;

        private readonly IWSLIntegrationPrompt _wslIntegrationPrompt;

        private readonly ICliOptionsLoader _cliOptionsLoader;

        private readonly ILogger _logger;

        /// <summary>
        /// Set by TriggerRestart and consumed once by ShouldContinueRunning; it is accessed only
        /// under _syncLock.
        /// </summary>
        private bool _restartPending;

        /// <summary>
        /// Cancelled only by Kill; RunAsync checks it before each launch and again after the proxy
        /// exits.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        private readonly object _syncLock = new object();

        public WslIntegrationAgent(ICmd cmd, string distroName, ISettingsLoader settingsLoader, IDynamicPaths paths, IWslDistroInfoProvider wslDistroInfoProvider, IWSLIntegrationPrompt wslIntegrationPrompt, ICliOptionsLoader cliOptionsLoader)
        {
            _cmd = cmd;
            DistroName = distroName;
            _settingsLoader = settingsLoader;
            _paths = paths;
            _wslDistroInfoProvider = wslDistroInfoProvider;
            _wslIntegrationPrompt = wslIntegrationPrompt;
            _cliOptionsLoader = cliOptionsLoader;
            // The logger category carries the distro name, for example WslIntegrationAgent-Ubuntu.
            _logger = new Logger("WslIntegrationAgent-" + distroName);
        }

        public void MergeKubeconfig()
        {
            string pkiFolder = _paths.GetPkiFolder(_settingsLoader.Get());
            // The distro name and PKI folder are quoted so values containing spaces stay single
            // arguments; the folder is derived from the current settings.
            _cmd.Run(Paths.WslDistroProxy, "--distro-name \"" + this.DistroName + "\" --pki \"" + pkiFolder + "\" --update-kubeconfig");
        }

        public void RestoreBindMounts()
        {
            _cmd.Run(Paths.WslDistroProxy, "--distro-name \"" + this.DistroName + "\" --restore-only");
        }

        public string DistroName { get; }


        /// <summary>
        /// Removes only this distro from the saved list and leaves a null list as it is.
        /// </summary>
        private void DisableIntegration()
        {
            _settingsLoader.SaveChanges(s =>
            {
                if (s.IntegratedWslDistros != null)
                {
                    s.IntegratedWslDistros = s.IntegratedWslDistros.Where(d => d != this.DistroName).ToArray();
                }
            });
        }


        public async Task RunAsync()
        {
            CancellationToken cancellationToken = _cts.Token;
            Stream loggerStream = _logger.AsStream();
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Settings and CLI options are read again on every pass, so a relaunch picks
                    // up changed flags. Experimental defaults to false when no CLI options are
                    // loaded.
                    Settings settings = _settingsLoader.Get();
                    Cmd.AsyncProcessExecutionInfo processExecutionInfo = await _cmd.RunAsync(Paths.WslDistroProxy, $"--distro-name \"{DistroName}\" --show-kube-system-containers={settings.ShowKubernetesSystemContainers} --use-cloud-cli={settings.UseCloudCli} --experimental={_cliOptionsLoader.Get()?.Experimental ?? false}", loggerStream, loggerStream).ConfigureAwait(false);
                    // After a Kill, the loop exits here without interpreting the exit code.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    // Exit codes not listed in KnownExitCodes, such as 0 or 1, go to the default
                    // branch.
                    var knownExitCodes = (KnownExitCodes)processExecutionInfo.ExitCode;
                    switch (knownExitCodes)
                    {
                        case KnownExitCodes.ExitSetupGroups:
                            _logger.Warning("Failed to setup docker group in distro, disabling integration");
                            DisableIntegration();
                            return;
                        case KnownExitCodes.ExitEnableCrossDistro:
                            _logger.Warning("Failed to setup cross distro mounts, disabling integration");
                            DisableIntegration();
                            return;
                        case KnownExitCodes.ExitCrossDistroDisabled:
                            {
                                // The confirmation dialog runs through the WPF dispatcher.
                                // Declining disables integration; accepting runs the proxy with
                                // --enable-cross, and the loop then relaunches it.
                                bool shouldEnable = await Application.Current?.Dispatcher.InvokeAsync(() => WslDialogBox.ShowPromptForEnableCrossDistroMount(DistroName));
                                if (!shouldEnable)
                                {
                                    DisableIntegration();
                                    return;
                                }

                                await _cmd.RunAsync(Paths.WslDistroProxy, "--distro-name \"" + DistroName + "\" --enable-cross", loggerStream, loggerStream).ConfigureAwait(false);
                                break;
                            }

                        default:
                            if (!await ShouldContinueRunning(processExecutionInfo))
                            {
                                return;
                            }

                            break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Returns false after disabling integration if the distro is gone or reports WSL version
        /// 1. A pending restart returns true once without prompting; otherwise the user's answer to
        /// the shutdown toast decides.
        /// </summary>
        private async Task<bool> ShouldContinueRunning(Cmd.AsyncProcessExecutionInfo processResult)
        {
            var result = await _wslDistroInfoProvider.GetAllWslDistrosAsync().ConfigureAwait(false);
            var matchingDistros = result.Where(distro => distro.Name == DistroName).ToList();

            // Only the first distro matching the name is checked for its WSL version.
            if (matchingDistros.Count == 0 || matchingDistros[0].WslVersion == 1)
            {
                DisableIntegration();
                return false;
            }

            lock (_syncLock)
            {
                if (_restartPending)
                {
                    _restartPending = false;
                    return true;
                }
            }

            return await _wslIntegrationPrompt.ShowProxyShutdownToastAsync(processResult.ExitCode, DistroName);
        }

        /// <summary>
        /// Exit codes from the proxy that RunAsync handles specially instead of asking
        /// ShouldContinueRunning.
        /// </summary>
        private enum KnownExitCodes
        {
            ExitSetupGroups = 2,
            ExitEnableCrossDistro = 3,
            ExitCrossDistroDisabled = 5
        }

        public void Kill()
        {
            // Cancelling before stopping the proxy makes RunAsync leave after the exit instead of
            // passing it to ShouldContinueRunning.
            _cts.Cancel();
            StopProcessWithoutCancelling();
        }

        public void TriggerRestart()
        {
            lock (_syncLock)
            {
                // The flag is set before the proxy is stopped, so when RunAsync sees the exit,
                // ShouldContinueRunning relaunches without prompting.
                _restartPending = true;
            }
            StopProcessWithoutCancelling();
        }

        public void StopProcessWithoutCancelling()
        {
            var useCloudCli = _settingsLoader.Get().UseCloudCli;
            // With the cloud CLI setting off, the arguments end in --kill; with it on,
            // --use-cloud-cli is added.
            _cmd.Run(Paths.WslDistroProxy, "--distro-name \"" + DistroName + "\" --kill" + (useCloudCli ? " --use-cloud-cli" : string.Empty));
        }
    }
}
