/*
 * Drives one installation run from a package string. It downloads the package to a temp file and
 * picks a handler by the file suffix. For the native package format it then runs, in order:
 * manifest extraction, checks, uninstall of the previous version, unpacking, optional patching,
 * the component actions and product registration. Each step that completes is pushed on a stack,
 * so a later failure or cancellation can undo the steps in reverse order. The UI is driven only
 * through the callback set by Initialize, which must be called before ProcessAsync. The integer
 * results also serve as the process exit code in unattended mode.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using CommunityInstaller.Analytics;
using CommunityInstaller.Stubs;
using File = System.IO.File;

namespace CommunityInstaller
{
    internal class InstallWorkflow : IWizardStateMachine
    {
        /// <summary>
        /// Result codes returned by ProcessAsync; in unattended mode they become the process exit
        /// code through Environment.Exit.
        /// </summary>
        const int InstallationSucceeded = 0;
        const int InstallationFailed = 1;
        const int InstallationCancelled = 2;
        const int InstallationUpToDate = 3;
        const int EnterpriseAlreadyInstalled = 4;
        private IWizardVisualStateCallback _callback;

        readonly string _package;
        readonly ILogManager _logManager;
        private readonly IAnalytics _analytics;
        readonly ExistingInstallation _existingEnv;
        readonly InstallerSettings _installerSettings;
        readonly Manifest _existingManifest;
        readonly ILog _log;

        /// <summary>
        /// Holds completed steps in completion order, so Rollback pops the most recent first. A
        /// step is pushed only after its DoAsync returns, so a step that throws is never undone
        /// itself.
        /// </summary>
        private Stack<IStep> _doneSteps = new Stack<IStep>();
        /// <summary>
        /// Completed by OnOptionsSelected from the UI and awaited after the optional features are
        /// shown; it is created once per instance and never reset.
        /// </summary>
        TaskCompletionSource<bool> _optionsSelectedPromise = new TaskCompletionSource<bool>();
        WizardProgress _progress;
        /// <summary>
        /// Uses the settings override when set, otherwise the expanded Program Files default; every
        /// step and action below takes its BasePath from here.
        /// </summary>
        public static string InstallPath(InstallerSettings settings)
        {
            return settings.GlobalOverrides.InstallPath ?? Environment.ExpandEnvironmentVariables(@"%PROGRAMFILES%\Docker\Docker");
        }

        public string Title => $"Installing Docker Desktop {new AssemblyVersion()}";

        public InstallWorkflow(string package, ILogManager logManager, IAnalytics analytics, ExistingInstallation existingEnv, InstallerSettings installerSettings, Manifest existingManifest)
        {
            _package = package;
            _logManager = logManager;
            _log = _logManager.GetLogger(nameof(InstallWorkflow));
            _analytics = analytics;
            _existingEnv = existingEnv;
            _installerSettings = installerSettings;
            _existingManifest = existingManifest;
        }

        public void Initialize(IWizardVisualStateCallback callback)
        {
            _callback = callback;
        }

        /// <summary>
        /// TrySetResult makes repeated calls harmless: only the first one completes the task.
        /// </summary>
        public void OnOptionsSelected() => _optionsSelectedPromise.TrySetResult(true);

        /// <summary>
        /// In unattended mode the process ends here with the result as exit code, so the caller
        /// never receives the return value.
        /// </summary>
        public async Task<int> ProcessAsync(CancellationToken cancelToken)
        {
            var result = await DoProcessAsync(cancelToken);
            if (_installerSettings.UISettings.Unattended)
            {
                Environment.Exit(result);
            }
            return result;
        }

        private async Task<int> DoProcessAsync(CancellationToken cancelToken)
        {
            Exception ex = null;
            _progress = new WizardProgress("");
            // A null existing installation counts as not MSI. An MSI installation stops the run
            // before anything is downloaded, so there is nothing to roll back.
            if (_existingEnv?.IsMsi ?? false)
            {
                _log.LogOut("MSI installation detected");
                _callback.SetFailureMessage(_progress.Version,
                    "You need to uninstall Docker Desktop Enterprise in order to install Docker Desktop Community", "");
                return EnterpriseAlreadyInstalled;
            }

            // result carries the outcome of the package handler, while install only records
            // whether an exception ended the run; the switch at the end chooses between them.
            int result = InstallationSucceeded;
            _log.LogOut("Using package: "+ _package);
            var install = InstallationSucceeded;
            try
            {
                PackageKind packageKind = PackageKind.D4WPackage;
                // Random temp name. For any package not starting with "res:", the last four
                // characters are appended as the extension, e.g. "Setup.EXE" gives ".EXE", which
                // matches ".exe" ignoring case and selects PrePackagedExe. Any other suffix, and
                // every "res:" package, stays D4WPackage. A name shorter than four characters
                // makes Substring throw, which lands in the failure branch.
                string localPackagePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                if(!_package.StartsWith("res:")) {
                    var extension = _package.Substring(_package.Length - 4);
                    localPackagePath += extension;
                    if (".msi".Equals(extension, StringComparison.InvariantCultureIgnoreCase))
                    {
                        packageKind = PackageKind.LegacyMsi;
                    }
                    else if (".exe".Equals(extension, StringComparison.InvariantCultureIgnoreCase))
                    {
                        packageKind = PackageKind.PrePackagedExe;
                    }
                }

                //download
                var downloadStep = new DownloadStep(_progress)
                {
                    BasePath = InstallPath(_installerSettings),
                    InputPath = _package,
                    OutputPath = localPackagePath,
                    Analytics = _analytics,
                    Log = _logManager.GetLogger(GetType().Name + "-" + nameof(DownloadStep))
                };
                // The download progress is shown before the step starts, so the UI follows the
                // download from the beginning.
                _callback.SetProgressState(downloadStep.Progress);
                try
                {
                    _log.LogOut("Downloading");
                    await downloadStep.DoAsync(cancelToken);
                }
                catch (Exception exc)
                {
                    _analytics.TrackEventFailToInstall(exc);
                    _log.LogError("Download failed.", exc);
                    // Rethrown to the outer handler, which rolls back and reports. The download
                    // step is not on the stack yet, so nothing is undone for it.
                    throw;
                }

                // Pushed before the cancellation check, so a cancel at this point still undoes the
                // download.
                _doneSteps.Push(downloadStep);

                cancelToken.ThrowIfCancellationRequested();

                if (packageKind == PackageKind.D4WPackage)
                {
                    // Only this handler can yield a result other than success. Its early returns
                    // (failed check, up to date) throw nothing, so they skip the rollback below
                    // and the downloaded file is still deleted.
                    result = await HandleD4WPackageAsync(cancelToken, localPackagePath);
                }
                else if (packageKind == PackageKind.LegacyMsi)
                {
                    // The MSI and EXE handlers close the window themselves and return nothing; if
                    // they don't throw, the run counts as succeeded.
                    await HandleLegacyMsiAsync(localPackagePath);
                }
                else if (packageKind == PackageKind.PrePackagedExe)
                {
                    await HandlePrePackagedExeAsync(localPackagePath);
                }

                try
                {
                    // Reached only when no exception was thrown above; a failed delete is only
                    // logged and does not change the result.
                    File.Delete(localPackagePath);
                }
                catch (Exception e)
                {
                    _log.LogOut("Failed to delete package: "+ e.Message);
                }
            }
            catch (OperationCanceledException e)
            {
                ex = e;
                install = InstallationCancelled;
            }
            catch (Exception e)
            {
                ex = e;
                install = InstallationFailed;
            }

            // Both failure branches roll back the completed steps before showing the message;
            // success and early-return results pass through unchanged.
            switch (install)
            {
                case InstallationCancelled:
                    _analytics.TrackActionCancelInstall();
                    await Rollback();
                    _callback.SetFailureMessage(_progress.Version, "Installation canceled", "");
                    return InstallationCancelled;
                case InstallationFailed:
                    _analytics.TrackEventFailToInstall(new Exception($"Installation failed: {ex.Message}", ex));
                    _log.LogError("Installation failed", ex);
                    await Rollback();
                    // The details text is the exception message followed by its stack trace.
                    _callback.SetFailureMessage(_progress.Version, "Installation failed", ex.Message+"\n"+ex.StackTrace);
                    return InstallationFailed;
                default:
                    return result;
            }
        }

        /// <summary>
        /// Hides the wizard and hands the legacy MSI to msiexec with the runas verb. That verb
        /// needs UseShellExecute, and it makes Windows ask for elevation. The wait runs on a pool
        /// thread. msiexec's exit code is not checked, and the wizard closes without confirmation
        /// afterwards.
        /// </summary>
        private async Task HandleLegacyMsiAsync(string localPackagePath)
        {
            _callback.Hide();
            await Task.Run(() =>
            {
                var processInfo = new System.Diagnostics.ProcessStartInfo();
                processInfo.FileName = "msiexec";
                processInfo.Arguments = $@"/i ""{localPackagePath}"" LAUNCH_APPLICATION_ON=""1""";
                processInfo.Verb = "runas";
                processInfo.UseShellExecute = true;
                var process = System.Diagnostics.Process.Start(processInfo);
                process.WaitForExit();
            });
            _callback.CloseWithoutConfirm();
        }
        /// <summary>
        /// Runs the downloaded executable with flags built from generated updater settings and
        /// streams its stdout and stderr into this log line by line. A nonzero exit code throws,
        /// which DoProcessAsync reports as a failure and rolls back the download. On success the
        /// wizard closes without confirmation.
        /// </summary>
        private async Task HandlePrePackagedExeAsync(string localPackagePath)
        {
            _callback.Hide();
            await Task.Run(() =>
            {
                InstallerSettingsGenerator settingsGenerator = new InstallerSettingsGenerator();
                InstallerSettings settings = settingsGenerator.GenerateDownloadedUpdaterSettings(_installerSettings, _logManager);
                var processInfo = new System.Diagnostics.ProcessStartInfo();
                processInfo.FileName = localPackagePath;
                processInfo.Arguments = settings.ToFlags();
                processInfo.UseShellExecute = false;
                processInfo.RedirectStandardOutput = true;
                processInfo.RedirectStandardError = true;
                _log.LogOut($"Executing: {processInfo.FileName} {processInfo.Arguments}");
                var process = System.Diagnostics.Process.Start(processInfo);
                process.OutputDataReceived += (sender, e) =>
                {
                    if (e.Data != null) _log.LogOut(e.Data);
                };
                process.ErrorDataReceived += (sender, e) =>
                {
                    if (e.Data != null) _log.LogError(e.Data);
                };
                // Reading starts after the handlers are attached and before the wait, so every
                // line reaches the log and the child can't stall on a full pipe.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                process.WaitForExit();
                if(process.ExitCode != 0){
                    throw new Exception($"exit code {process.ExitCode}");
                }
            });
            _callback.CloseWithoutConfirm();
        }

        /// <summary>
        /// Undoes completed steps newest first. An undo that throws is tracked and logged, and the
        /// loop moves on, so one failed undo does not stop the others.
        /// </summary>
        private async Task Rollback()
        {
            if (_progress != null)
            {
                _progress.IsIndeterminate = true;
                _progress.MainText = "Rollbacking...";
            }

            while (_doneSteps.Count > 0)
            {
                var action = _doneSteps.Pop();
                _log.LogOut("Rollbacking component "+action.GetType());
                // SubText is set without a null check; Rollback is only called from DoProcessAsync
                // after _progress has been assigned.
                _progress.SubText = "Rollbacking component: " + action.Description;
                try
                {
                    await action.UndoAsync();
                }
                catch (Exception e)
                {
                    _analytics.TrackEventFailToInstall(new Exception($"Undo action failed: {e.Message}", e));
                    _log.LogError("Undo action failed", e);
                }
            }
        }

        /// <summary>
        /// Runs a nested uninstall workflow that shares this callback, so it shows in the same
        /// window. Its Info is returned for the install actions. deleteFiles is false for patches,
        /// because the patch step works against the installed files at the install path.
        /// </summary>
        private async Task<UninstallInfo> PerformUninstall(CancellationToken cancelToken, bool deleteFiles)
        {
            _log.LogOut("Uninstalling previous version in update mode");
            UninstallWorkflow uninstallWorkflow =
                new UninstallWorkflow(_logManager, _installerSettings, _analytics, _existingEnv, _existingManifest, true,
                    deleteFiles);
            uninstallWorkflow.Initialize(_callback);
            await uninstallWorkflow.ProcessAsync(cancelToken);
            return uninstallWorkflow.Info;
        }

        /// <summary>
        /// Full install or patch from the native package format. The manifest is read first. Checks
        /// that can end the run without changing anything come next. The previous version is
        /// uninstalled before unpacking, because a full install unpacks straight into the install
        /// path. Failed checks return InstallationFailed or InstallationUpToDate without throwing.
        /// A failed patch with a usable fallback returns the result of the fallback run.
        /// </summary>
        private async Task<int> HandleD4WPackageAsync(CancellationToken cancelToken, string localPackagePath)
        {
            //extract manifest
            var manifestStep = new ExtractManifestStep(_logManager, _progress, _installerSettings)
            {
                BasePath = InstallPath(_installerSettings),
                Analytics = _analytics,
                PackagePath = localPackagePath,
                Log = _logManager.GetLogger(GetType().Name+"-"+nameof(ExtractManifestStep))
            };

            try
            {
                _log.LogOut("Extracting manifest");
                await manifestStep.DoAsync(cancelToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exc)
            {
                _analytics.TrackEventFailToInstall(new Exception($"Manifest extraction failed: {exc.Message}", exc));
                _log.LogError("Manifest extraction failed", exc);
                throw;
            }

            var manifest = manifestStep.Manifest;
            _log.LogOut("Manifest found: version="+manifest.Version+", displayVersion="+manifest.DisplayVersion+", channel="+manifest.Channel+", channelUrl="+manifest.ChannelUrl);
            _log.LogOut("Checking prerequisites");
            // A patch applies only on top of one exact version: manifest.FromVersion must equal
            // the installed version, compared as strings. With no existing install the right side
            // is null, so the check fails unless DisableVersionCheck is set.
            if (manifest.IsPatch)
            {
                _log.LogOut("Patch installer");
                if (!_installerSettings.GlobalOverrides.DisableVersionCheck)
                {
                    if (manifest.FromVersion != _existingEnv?.Version)
                    {
                        _analytics.TrackEventCheckForUpdateInfo("Mismatch patch version: " + manifest.FromVersion +
                                                                " instead of " + _existingEnv?.Version);
                        _log.LogError("Mismatch patch version: " + manifest.FromVersion + " instead of " + _existingEnv?.Version);
                        _callback.SetFailureMessage(_progress.Version,
                            $"Installation failed: source version does not match",
                            $"This updater only upgrades from {manifest.FromVersion} to {manifest.Version}.");
                        return InstallationFailed;
                    }
                }
            }
            // The first unmet prerequisite ends the run with its message; the ones after it are
            // not checked.
            foreach (var manifestPreRequisite in manifest.PreRequisites)
            {
                if (!manifestPreRequisite.IsFullFilled)
                {
                    _analytics.TrackEventCheckForUpdateInfo("Prerequisite failed: " + manifestPreRequisite.ErrorMessage);
                    _log.LogError("Prerequisite failed: " + manifestPreRequisite.ErrorMessage);
                    _callback.SetFailureMessage(_progress.Version,
                        $"Installation failed: one prerequisite is not fullfilled",
                        manifestPreRequisite.ErrorMessage);
                    return InstallationFailed;
                }
            }

            // Pushed only after the checks pass, so the early returns above leave the stack
            // holding just the download step.
            _doneSteps.Push(manifestStep);

            cancelToken.ThrowIfCancellationRequested();

            if (!_installerSettings.GlobalOverrides.DisableVersionCheck)
            {
                // Stops with InstallationUpToDate when BuildComparer does not rate the new version
                // superior to the installed one. A manifest version of exactly "1", no existing
                // install, or DisableVersionCheck skips this comparison.
                if (manifest.Version != "1" && _existingEnv != null && !IsVersionSuperior(_existingEnv.Version, manifest.Version))
                {
                    _analytics.TrackEventCheckForUpdateInfo("Existing installation is up to date");
                    _log.LogError("Existing installation is up to date");
                    _callback.SetSuccessMessage(_progress.Version, $"Existing installation is up to date");
                    return InstallationUpToDate;
                }
            }

            //uninstall previous version if required
            var uninstallInfo = await UninstallAsync(_existingEnv, manifest, cancelToken);

            //uninstall legacy packaged version
            var legacyUninstaller = new LegacyUninstaller();
            // Checked after the regular uninstall, and the user is asked even when AutoConfirm is
            // set. Declining, or the MSI still being present after Uninstall, raises
            // OperationCanceledException, which is reported as a cancellation and rolls back.
            if (legacyUninstaller.IsLegacyPackagedInstalled)
            {
                _log.LogOut("Msi based installation found, prompting user");
                if (!_callback.AskForConfirmation(
                    $"Do you want to replace your current version of Docker Desktop with this new one {manifest.DisplayVersion} ({manifest.Version})?",
                    "Are you sure?"))
                {
                    _analytics.TrackActionCancelInstall();
                    _log.LogOut("User canceled update");
                    throw new OperationCanceledException();
                }

                _log.LogOut("Uninstalling msi based installation, with special flag");
                legacyUninstaller.Uninstall();
                if (legacyUninstaller.IsLegacyPackagedInstalled)
                {
                    _log.LogError("MSI Uninstall failed");
                    throw new OperationCanceledException();
                }
            }

            //skip changes to the settings, assume the user configured what he wants
            if (File.Exists(Paths.SettingsJson))
            {
                // An existing settings file disables every settings-update action; the same check
                // below also skips the options prompt.
                foreach (var settingsAction in manifest.Actions.OfType<SettingsUpdateAction>())
                {
                    settingsAction.Enabled = false;
                }
            }

            // Prompt for options
            if (!_installerSettings.UISettings.Unattended && !File.Exists(Paths.SettingsJson))
            {
                // Each option wraps its step, so toggling it in the UI writes straight to the
                // step's Enabled flag, which the deploy loop filters on.
                var optionalActions = manifest.Actions.Where(a => a.IsOptional).Select(s => (PromptOption)new StepPromptOption(s)).ToList();
                cancelToken.ThrowIfCancellationRequested();
                // With no optional actions nothing is shown and the wait is skipped. The wait does
                // not observe the token; cancellation is checked right after it.
                if (optionalActions.Count > 0)
                {
                    _log.LogOut("Prompting for optional features");
                    _callback.SetPromptOptions(optionalActions);
                    //wait options determination
                    await _optionsSelectedPromise.Task;
                }
            }

            cancelToken.ThrowIfCancellationRequested();
            // Patches unpack into a fresh temp folder, which becomes PatchStep's source; full
            // installs unpack straight into the install path.
            var tempPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var basePath = manifest.IsPatch ? tempPath : InstallPath(_installerSettings);

            //unpack resources
            var unpackStep = new UnpackArtifactsStep(_logManager, _progress, manifest.IsPatch)
            {
                Analytics = _analytics,
                BasePath = basePath,
                PackagePath = localPackagePath,
                Log = _logManager.GetLogger(nameof(UninstallWorkflow)+"-"+nameof(UnpackArtifactsStep))
            };
            // The unpack step has its own progress object; the shared _progress is shown again
            // before the actions are deployed.
            _callback.SetProgressState(unpackStep.Progress);

            try
            {
                _log.LogOut("Unpacking artifacts");
                await unpackStep.DoAsync(cancelToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exc)
            {
                _analytics.TrackEventFailToInstall(new Exception($"Unpacking failed: {exc.Message}", exc));
                _log.LogError("Unpacking failed", exc);
                throw;
            }

            _doneSteps.Push(unpackStep);

            if (manifest.IsPatch)
            {
                cancelToken.ThrowIfCancellationRequested();
                //apply deltas
                var patchStep = new PatchStep(_progress, basePath)
                {
                    BasePath = InstallPath(_installerSettings),
                    Analytics = _analytics,
                    Log = _logManager.GetLogger(GetType().Name+"-"+nameof(PatchStep))
                };
                _callback.SetProgressState(patchStep.Progress);
                try
                {
                    _log.LogOut("Patching files");
                    await patchStep.DoAsync(cancelToken);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (DeltaUpdateFailedException me)
                {
                    _analytics.TrackEventFailToPatchInstall(me);
                    _log.LogError("Patching failed", me);
                    // On a delta failure, retries with the full installer when a fallback URL is
                    // set and differs from the current package; the inequality keeps the fallback
                    // run from retrying itself. The nested workflow has its own step stack, and
                    // its result is returned as this run's result.
                    if (!string.IsNullOrEmpty(_installerSettings.InstallSettings.FallbackUrl) && _installerSettings.InstallSettings.FallbackUrl != _package)
                    {
                        _callback.ShowMessage($"Sorry it looks like the update has gone wrong. We’ll have to reinstall Docker Desktop in full in order to fix this.", "Retrying with Full installer", false);
                        var settings = new InstallerSettingsGenerator().GenerateInstallSettingsForFallback(_installerSettings);
                        var installWorkflow = new InstallWorkflow(settings.InstallSettings.Package, _logManager, _analytics, _existingEnv, settings, _existingManifest);
                        installWorkflow.Initialize(_callback);
                        var result = await installWorkflow.ProcessAsync(cancelToken);
                        return result;
                    }
                    else
                    {
                        throw;
                    }
                }
                catch (Exception exc)
                {
                    _analytics.TrackEventFailToInstall(new Exception($"Patching failed: {exc.Message}", exc));                    
                    _log.LogError("Patching failed", exc);
                    throw;
                }

                _doneSteps.Push(patchStep);
            }

            cancelToken.ThrowIfCancellationRequested();

            if (_progress != null)
            {
                _progress.IsIndeterminate = true;
                _progress.MainText = "Installing...";
                _progress.SubText = "Installing components";
            }

            _callback.SetProgressState(_progress);
            // Runs every mandatory action plus the optional ones left enabled. Each action gets
            // the install path and the uninstall info, which is null when nothing was installed
            // before. An action is pushed only after it succeeds, and cancellation is checked
            // between actions.
            foreach (var action in manifest.Actions.Where(a=> !a.IsOptional || a.Enabled))
            {
                action.BasePath = InstallPath(_installerSettings);
                action.Info = uninstallInfo;
                action.Analytics = _analytics;
                action.Log = _logManager.GetLogger(GetType().Name+"-"+action.GetType().Name);
                try
                {
                    _log.LogOut("Deploying component "+action.GetType());
                    _progress.SubText = "Deploying component: " + action.Description;
                    await action.DoAsync(cancelToken);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exc)
                {
                    _analytics.TrackEventFailToInstall(new Exception($"Component {action.GetType()} failed: {exc.Message}", exc));
                    _log.LogError($"Component {action.GetType()} failed", exc);
                    throw;
                }

                _doneSteps.Push(action);

                cancelToken.ThrowIfCancellationRequested();
            }

            try
            {
                //register product and file
                _log.LogOut("Registering product");
                // Registration runs last and is not pushed, so a failure here rolls back the
                // actions but has no undo of its own.
                RegisterProductStep.Register(InstallPath(_installerSettings), manifestStep.Manifest, manifestStep.ManifestJson, _installerSettings);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exc)
            {
                _analytics.TrackEventFailToInstall(new Exception($"Failed to register product: {exc.Message}", exc));
                _log.LogError("Failed to register product", exc);
                throw;
            }

            _log.LogOut("Installation succeeded");
            _callback.SetSuccessMessage(_progress.Version, $"Installation succeeded");
            return InstallationSucceeded;
        }

        /// <summary>
        /// Returns null without prompting when nothing is installed. Otherwise it asks for
        /// confirmation unless AutoConfirm is set, and a refusal is raised as a cancellation.
        /// </summary>
        private async Task<UninstallInfo> UninstallAsync(ExistingInstallation existingEnv, Manifest manifest, CancellationToken cancelToken)
        {
            if (existingEnv == null)
            {
                return null;
            }

            if (!_installerSettings.UISettings.AutoConfirm && !_callback.AskForConfirmation(
                    $"Do you want to replace your current version of Docker Desktop {existingEnv.DisplayVersion} ({existingEnv.Version}) with this new one {manifest.DisplayVersion} ({manifest.Version})?",
                    "Are you sure?"))
            {
                _analytics.TrackActionCancelInstall();
                _log.LogOut("User canceled update");
                throw new OperationCanceledException();
            }

            var uninstallInfo =
                await PerformUninstall(cancelToken, !manifest.IsPatch);
            return uninstallInfo;
        }

        private static bool IsVersionSuperior(string existingVer, string newVer)
        {
            var buildComparer = new BuildComparer();
            return buildComparer.IsVersionSuperior(existingVer, newVer);
        }
    }
}
