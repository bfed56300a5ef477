/*
 * Installs the application fresh or updates an existing copy in place through ordered phases:
 * pre-check, staging (unpack or patch into a sibling ".staging" directory), teardown of the old
 * version, backup (live moved to ".backup"), activation (staging moved to live), component
 * actions, product registration, validation and cleanup. Each phase sets _reachedPhase and
 * persists an UpdateState, so a later run can detect a killed update and call Rollback before
 * retrying. ProcessAsync is the entry point; any exception or cancel reaches Rollback, which
 * undoes only the work the reached phase implies. The static helpers translate the backend mode
 * between the key forms of settings.json, settings-store.json and install-settings.json.
 * Initialize must run before ProcessAsync, because _callback is used without a null check.
 */
using Docker.Core;
using Docker.Core.Logging;
using Docker.Core.UpdateDownloader;
using Docker.Installer.Analytics;
using Docker.Installer.Service;
using Docker.Installer.ShellInterop;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using static Docker.Installer.FileSystem;

namespace Docker.Installer
{
    /// <summary>
    /// Holds all state of one install attempt in fields, so ProcessAsync and Rollback share it: a
    /// single instance serves a single run.
    /// </summary>
    internal class InstallWorkflow : IWizardStateMachine
    {
        private readonly Docker.Installer.Analytics.IAnalytics _analytics;
        private readonly string _installPath;
        /// <summary>
        /// Null means a first install; almost every update-only branch below, and the isUpdate test
        /// in Rollback, hinges on this being non-null.
        /// </summary>
        private readonly ExistingInstallation _existingEnv;
        /// <summary>
        /// Built in the constructor only when an existing installation was passed; it drives
        /// teardown, the re-run of old actions on rollback, and the old registry entry.
        /// </summary>
        private readonly Manifest _existingManifest;
        private readonly InstallerSettings _installerSettings;
        private readonly IManifestBuilder _manifestBuilder;
        private readonly string _package;
        private readonly IVersion _version;
        private readonly IWindowsOsInfo _windowsOsInfo;
        /// <summary>
        /// Registry hive the product is registered in; reference equality with Registry.CurrentUser
        /// is what marks a per-user install here.
        /// </summary>
        private readonly RegistryKey _hk;
        private readonly ILogger _logger = new Logger(nameof(InstallWorkflow));

        private IWizardVisualStateCallback _callback;
        private WizardProgress _progress;
        /// <summary>
        /// Replaced at staging by an instance aimed at the staging path with its own steps stack.
        /// </summary>
        private PackagePreparation _packagePreparation;
        /// <summary>
        /// Set by UpdateInstallSettings and read by the component loop, so UpdateInstallSettings
        /// must run before that loop.
        /// </summary>
        private bool _alwaysRunService;

        /// <summary>
        /// Only component actions whose DoAsync returned are pushed, so an action that throws is
        /// not undone; staging steps go to a separate local stack and are never added here.
        /// </summary>
        private readonly Stack<IStep> _doneSteps = new System.Collections.Generic.Stack<IStep>();
        /// <summary>
        /// Compared with &gt;= in Rollback, so it must be set before the risky work of each phase
        /// starts, not after it ends.
        /// </summary>
        private InstallPhase _reachedPhase = InstallPhase.None;
        /// <summary>
        /// Both paths are derived from the install path in DoHandleD4WPackageAsync, or injected by
        /// ExecuteCrashRecovery.
        /// </summary>
        private string _stagingPath;
        private string _backupPath;
        /// <summary>
        /// Kept so Rollback can unregister the new product and the failure state can record the
        /// target version.
        /// </summary>
        private Manifest _newManifest;
        /// <summary>
        /// Set only after registration returns, so Rollback unregisters the new product only when
        /// it was really registered.
        /// </summary>
        private bool _newProductRegistered;
        /// <summary>
        /// Captured during teardown and handed to the launcher when the old version is restarted
        /// after a cancel or a failed update.
        /// </summary>
        private bool _wasRunningBeforeInstall;

        // Whether the docker service was running when the previous install was torn down. Used to preserve
        // the user's service lifecycle across update / rollback.
        private bool _serviceWasRunningBeforeTeardown;

        /// <summary>
        /// Result of the teardown uninstall; handed to every component action as Info, and to the
        /// old actions when they are re-run on rollback.
        /// </summary>
        private UninstallInfo _uninstallInfo;

        // Rollback bookkeeping for user-settings files written during an update: (path, priorBytes or null
        // if the file did not exist before). Restored by RestoreSettingsFiles when the update fails.
        private readonly List<(string Path, byte[] Original)> _settingsBackups = new List<(string Path, byte[] Original)>();

        public InstallWorkflow(string package, IAnalytics analytics, string installPath,
            RegistryKey hk, ExistingInstallation existingEnv, InstallerSettings installerSettings,
            IManifestBuilder manifestBuilder, IVersion version, IWindowsOsInfo windowsOsInfo)
        {
            _analytics = analytics;
            _installPath = installPath;
            _hk = hk;
            _existingEnv = existingEnv;
            _installerSettings = installerSettings;
            _manifestBuilder = manifestBuilder;
            // The old manifest is built from the installed state rather than from the package, so
            // Rollback can re-run exactly the old actions.
            _existingManifest = existingEnv != null ? manifestBuilder.BuildForInstalled(installerSettings, existingEnv) : null;
            _version = version;
            _windowsOsInfo = windowsOsInfo;
            _package = package;
        }

        /// <summary>
        /// The title comes from a fresh Core.Version instance, not from the manifest, so it can
        /// differ from the DisplayVersion shown in progress.
        /// </summary>
        public string Title => "Installing Docker Desktop " + new Core.Version().ToString();

        /// <summary>
        /// Must be called before ProcessAsync; nothing else sets _callback.
        /// </summary>
        public void Initialize(IWizardVisualStateCallback callback)
        {
            _callback = callback;
        }

        // This is the main workflow function: Easy parts are in other classes.
        public async Task<int> ProcessAsync(CancellationToken cancelToken)
        {
            // A new progress object for each run; Rollback checks it for null because
            // ExecuteCrashRecovery can run without it.
            _progress = new WizardProgress();

            // The MSI check returns before anything is touched, so no rollback is needed and no
            // state file is written.
            if (_existingEnv?.IsMsi ?? false)
            {
                _logger.Info("MSI installation detected");
                _callback.SetFailureMessage(_progress.Version,
                    "MSI installation detected",
                    "You need to uninstall the Docker Desktop MSI in order to install Docker Desktop with this installer.",
                    null
                );
                return ExitCodes.MsiAlreadyInstalled;
            }

            _progress.MainText = "Initializing...";
            _callback.SetProgressState(_progress);

            // Only an administrator can change the permissions of the shared data folder; the call
            // runs on the thread pool so the UI stays responsive.
            if (Identity.IsAdministrator)
            {
                await Task.Run(() => Core.PermissionUtils.RemoveGlobalWrite(_logger, Paths.CommonApplicationData));
            }

            _logger.Info("Using package: " + _package);

            try
            {
                // A cancel that arrives before any work still goes through the cancel path below,
                // where Rollback finds nothing to undo.
                cancelToken.ThrowIfCancellationRequested();
                return await HandleD4WPackageAsync(cancelToken);
            }
            catch (OperationCanceledException e)
            {
                // Rollback returns true only for an update whose files were put back, so on a
                // first install the cancel message stays empty and nothing is relaunched.
                var rollbackOk = await Rollback();
                if (rollbackOk && _existingEnv != null)
                {
                    DockerDesktopLauncher.TryStart(_existingEnv.BasePath, _installerSettings.UISettings,
                        _logger, _wasRunningBeforeInstall);
                }
                var failMsg = (_existingEnv != null && rollbackOk) ? "Docker Desktop " + _existingEnv.Version + " is still installed." : "";
                _callback.SetFailureMessage(_progress.Version, "Installation canceled", failMsg, null);
                return ExitCodes.Cancelled;
            }
            catch (Exception e)
            {
                // Cancellation is caught first, so this branch sees only real failures, including
                // ones wrapped by the component loop.
                _logger.Error(string.Format("Installation failed {0}", e));

                var rollbackOk = await Rollback();
                Action onDismiss = null;
                string errorTitle, errorMessage;
                if (rollbackOk && _existingEnv != null)
                {
                    await _analytics.TrackEventUpdateReverted(success: true);
                    // Written after Rollback, which deletes the state file; the Failed flag makes
                    // NeedsRecovery return false, so the next run does not try to recover from
                    // this record.
                    UpdateStateFile.Write(new UpdateState
                    {
                        Failed = true,
                        ErrorMessage = e.Message,
                        FromVersion = _existingEnv.BuildNumber,
                        ToVersion = _newManifest?.Version,
                    }, _logger);
                    errorTitle = "Update failed — previous version restored";
                    errorMessage = "Docker Desktop " + _existingEnv.Version + " is still installed.\n\nError: " + e.Message;
                    var basePath = _existingEnv.BasePath;
                    // The old version is relaunched only when the user dismisses the failure
                    // message; basePath is copied to a local so the closure holds a plain string.
                    onDismiss = () => DockerDesktopLauncher.TryStart(basePath, _installerSettings.UISettings,
                        _logger, _wasRunningBeforeInstall);
                }
                else if (_existingEnv != null)
                {
                    // An update whose rollback did not fully restore the files: nothing is
                    // relaunched, because the old install may be incomplete.
                    await _analytics.TrackEventUpdateReverted(success: false);
                    errorTitle = "Update failed — manual reinstall may be needed";
                    errorMessage = "The update could not be completed and the previous installation could not be fully restored. Please reinstall Docker Desktop.\n\nError: " + e.Message;
                }
                else
                {
                    errorTitle = "Installation failed";
                    errorMessage = e.Message;
                }

                _callback.SetFailureMessage(_progress.Version, errorTitle, errorMessage, onDismiss);
                return ExitCodes.Failed;
            }
        }

        #region Rollback

        /// <summary>
        /// Undoes an install in a fixed order: completed components in reverse, settings files, new
        /// product entry, old product entry, live files back to staging, backup back to live, old
        /// manifest re-run, staging removed. Steps 4 to 7 are gated on _reachedPhase, so a failure
        /// during staging only deletes staging. Returns true only for an update where no file move
        /// failed and the live directory exists; a first install always yields false.
        /// </summary>
        internal async Task<bool> Rollback()
        {
            if (_progress != null)
            {
                _progress.IsIndeterminate = true;
                _progress.MainText = "Rolling back...";
            }

            var isUpdate = _existingEnv != null;

            // 1. Undo done steps in reverse order
            while (_doneSteps.Count > 0)
            {
                // Stack order gives last-done-first-undone; each undo failure is tracked and
                // logged, and the loop moves on, so one bad undo does not block the rest.
                var action = _doneSteps.Pop();
                _logger.Info("Rolling back component " + action.GetType());
                if (_progress != null)
                {
                    _progress.SubText = "Rolling back component: " + action.Description;
                }
                try
                {
                    await action.UndoAsync();
                }
                catch (Exception undoEx)
                {
                    _analytics.TrackEventFailToInstall(new Exception("Undo action failed: " + undoEx.Message, undoEx));
                    _logger.Error(string.Format("Undo action failed {0}", undoEx));
                }
            }

            // 2. Restore user-settings files written during the update (admin/install-settings/registry)
            RestoreSettingsFiles();

            // 3. Unregister new product if we registered it
            if (_newProductRegistered && _newManifest != null)
            {
                // Settings files are restored before the registry and file moves;
                // RestoreSettingsFiles logs its own failures and never throws.
                try
                {
                    // The new product was registered in this workflow's hive (HKCU for a per-user
                    // install, HKLM for a per-machine one), so it is removed from there.
                    RegisterProductStep.Unregister(_newManifest, _hk);
                }
                catch (Exception ex)
                {
                    _logger.Error(string.Format("Rollback: failed to unregister new product: {0}", ex));
                }
            }

            // 4. Re-register old product before any bytes are moved back, so the registry is never
            //    temporarily empty if the process is killed mid-rollback.
            if (isUpdate && _reachedPhase >= InstallPhase.Activation && _existingManifest != null && _existingEnv != null)
            {
                // Gated on Activation or later; for an earlier failure the registry entry is left
                // as teardown left it.
                try
                {
                    RegisterProductStep.Register(_existingEnv.BasePath, _existingManifest, _hk, _installerSettings);
                }
                catch (Exception ex)
                {
                    _logger.Error(string.Format("Rollback: failed to re-register old product: {0}", ex));
                }
            }

            var restored = true;

            // 5. Move the new install's files from live back to staging
            if (isUpdate && _reachedPhase >= InstallPhase.Activation
                && _stagingPath != null && Directory.Exists(_installPath))
            {
                // Emptying live into staging first keeps new files from mixing with the restored
                // old ones in step 6; the moved files are then removed with staging in step 8.
                try
                {
                    FileSystem.MoveDirectoryContents(_installPath, _stagingPath, _logger);
                }
                catch (Exception ex)
                {
                    _logger.Error(string.Format("Rollback: failed to move live back to staging: {0}", ex));
                    restored = false;
                }
            }

            // 6. Restore the backed-up files (move back from .backup to live)
            if (isUpdate && _reachedPhase >= InstallPhase.Backup
                && _backupPath != null && Directory.Exists(_backupPath))
            {
                // Gated on Backup or later and on the backup directory existing; the emptied
                // backup directory is deleted afterwards, and a failed move marks the restore
                // incomplete.
                try
                {
                    FileSystem.MoveDirectoryContents(_backupPath, _installPath, _logger);
                    FileSystem.TryToDeleteDirectory(_backupPath, recursive: true);
                }
                catch (Exception ex)
                {
                    _logger.Error(string.Format("Rollback: failed to restore backup to live: {0}", ex));
                    restored = false;
                }
            }

            // 7. Re-run old manifest for services and other steps
            if (isUpdate && _reachedPhase >= InstallPhase.Teardown
                && _existingManifest != null && _existingEnv != null)
            {
                // Teardown or later means the old components were uninstalled, so the old actions
                // must run again even if no file was moved.
                await RerunOldManifestAsync();
            }

            // 8. Clean up staging
            if (_stagingPath != null)
            {
                // Runs for updates and first installs alike, whenever a staging path was set.
                FileSystem.TryToDeleteDirectory(_stagingPath, recursive: true);
            }

            UpdateStateFile.Delete(_logger);
            // Deleting the state file here means a finished rollback is never recovered again;
            // ProcessAsync rewrites it with Failed set after a failed update.
            return isUpdate && restored && Directory.Exists(_installPath);
        }

        /// <summary>
        /// True when the persisted update state indicates an update was interrupted mid-flight and
        /// rollback work (move backup back to live, re-register old product, re-run old manifest) should run
        /// before the next install starts. Exposed internal for unit testing.
        /// </summary>
        internal static bool NeedsRecovery(UpdateState state)
        {
            // A null state means no record; a Failed state was already rolled back. Staging is
            // excluded because live is untouched then, and Cleanup because the install already
            // succeeded. Example: Phase Activation with Failed false returns true.
            if (state == null || state.Failed)
            {
                return false;
            }
            return state.Phase == UpdatePhase.Backup
                || state.Phase == UpdatePhase.Activation
                || state.Phase == UpdatePhase.Components
                || state.Phase == UpdatePhase.Validation;
        }

        /// <summary>
        /// Map the persisted UpdatePhase to the InstallPhase value Rollback() expects to see in
        /// _reachedPhase. Exposed internal for unit testing.
        /// </summary>
        internal static InstallPhase MapUpdatePhaseToInstallPhase(UpdatePhase phase)
        {
            // Every phase other than the three matched maps to Backup; NeedsRecovery lets only
            // Backup through besides them. Example: persisted Backup gives InstallPhase.Backup, so
            // Rollback skips the registry re-registration and the live-to-staging move, restores
            // .backup if it exists, and re-runs the old manifest, since Backup is past Teardown.
            if (phase == UpdatePhase.Activation) { return InstallPhase.Activation; }
            if (phase == UpdatePhase.Components) { return InstallPhase.Components; }
            if (phase == UpdatePhase.Validation) { return InstallPhase.Validation; }
            return InstallPhase.Backup;
        }

        /// <summary>
        /// Run the existing Rollback() routine against the previous install's recorded paths.
        /// Used as crash recovery at the start of an update attempt: a prior run that was killed
        /// mid-update left <c>.backup</c>, the install registry entry, and possibly live in an
        /// inconsistent state, and Rollback can put them back in order. Internal for unit testing.
        /// </summary>
        internal async Task<bool> ExecuteCrashRecovery(string stagingPath, string backupPath, InstallPhase reachedPhase)
        {
            // Overwrites the paths and phase that Rollback reads; _doneSteps and _settingsBackups
            // are whatever this instance holds, empty for a fresh instance.
            _stagingPath = stagingPath;
            _backupPath = backupPath;
            _reachedPhase = reachedPhase;
            return await Rollback();
        }

        /// <summary>
        /// Re-applies every old action to the old base path with CancellationToken.None, so a
        /// cancelled install cannot abort the restore; each failure is logged and the next action
        /// still runs. The exact-type check means a subclass of ServiceAction would not receive the
        /// saved service state.
        /// </summary>
        private async Task RerunOldManifestAsync()
        {
            // Re-run the old manifest so the previously installed services/etc. come back up.
            _logger.Info("Restoring old installation (re-running old manifest actions)");
            foreach (var action in _existingManifest.Actions)
            {
                if (action.GetType() == typeof(ServiceAction))
                {
                    ((ServiceAction)action).WasRunningBeforeUpdate = _serviceWasRunningBeforeTeardown;
                }
                action.BasePath = _existingEnv.BasePath;
                action.Info = _uninstallInfo;
                action.Analytics = _analytics;
                action.Log = new Logger("Rollback-" + action.GetType().Name);
                try
                {
                    _logger.Info(string.Format("Re-running action {0}", action.GetType()));
                    await action.DoAsync(CancellationToken.None);
                }
                catch (Exception ex)
                {
                    _logger.Error(string.Format("Failed to re-run action {0}: {1}", action.GetType(), ex));
                }
            }
        }

        #endregion

        /// <summary>
        /// Runs the uninstall workflow for the old version against the shared progress and
        /// callback, passing staging as the new install path; its exit code is discarded, so only
        /// an exception stops the update, and its Info is handed to the new component actions.
        /// </summary>
        private async Task<UninstallInfo> PerformUninstall(CancellationToken cancelToken, Manifest newManifest)
        {
            _logger.Info("Uninstalling previous version in update mode");
            var wf = new UninstallWorkflow(_analytics, _existingEnv, _existingManifest, newManifest, isUpdate: false,
                newInstallPath: _stagingPath, progress: _progress);
            wf.Initialize(_callback);
            await wf.ProcessAsync(cancelToken);
            return wf.Info;
        }

        /// <summary>
        /// Wraps the install only for analytics: both catches rethrow, so ProcessAsync still
        /// decides between the cancel and failure paths.
        /// </summary>
        private async Task<int> HandleD4WPackageAsync(CancellationToken cancelToken)
        {
            _analytics.TrackEventInstallStarted(_installerSettings.InstallSettings.Package);
            try
            {
                // Awaited, so a failure or a cancel inside the install reaches the catches below.
                return await DoHandleD4WPackageAsync(cancelToken);
            }
            catch (OperationCanceledException)
            {
                _analytics.TrackActionCancelInstall();
                throw;
            }
            catch (Exception ex)
            {
                _analytics.TrackEventFailToInstall(new Exception("Installation failed: " + ex.Message, ex));
                throw;
            }
        }

        private async Task<int> DoHandleD4WPackageAsync(CancellationToken cancelToken)
        {
            // Trimming the separators keeps the suffix on the folder name. Example: "C:\Apps\App\"
            // becomes "C:\Apps\App", giving siblings "C:\Apps\App.staging" and
            // "C:\Apps\App.backup".
            var livePath = _installPath.TrimEnd('\\', '/');
            _stagingPath = livePath + ".staging";
            _backupPath = livePath + ".backup";

            _logger.Info("Phase 0: Pre-check");
            _reachedPhase = InstallPhase.PreCheck;

            // This first instance targets the install path with a throwaway steps stack; the
            // staging phase builds its own instance against the staging path.
            _packagePreparation = new PackagePreparation(_progress, _analytics, _installerSettings, _hk, _callback, _logger,
                new Stack<IStep>(), _package, _installPath, cancelToken, _existingEnv);
            var manifest = _manifestBuilder.Build(_installerSettings);
            _newManifest = manifest;
            _packagePreparation.UseManifest(manifest);

            _progress.Version = manifest.DisplayVersion;

            _logger.Info("Checking prerequisites");
            // The version check is skipped when disabled, for a manifest version of "1", and on a
            // first install; otherwise it returns UpToDate unless
            // BuildComparer.IsVersionSuperior(existing, new) is true, before any file is touched.
            if (!_installerSettings.GlobalOverrides.DisableVersionCheck
                && manifest.Version != "1"
                && _existingEnv != null
                && !IsVersionSuperior(_existingEnv.BuildNumber, manifest.Version))
            {
                _analytics.TrackEventCheckForUpdateInfo("Existing installation is up to date");
                _logger.Error("Existing installation is up to date");
                System.Action onForceUpdate = null;
                // Only dev builds get the force option; the callback only clears the check flag
                // and does not restart the install here.
                if (_installerSettings.GlobalOverrides.DevBuild)
                {
                    onForceUpdate = () =>
                    {
                        _logger.Info("Force update requested: disabling the version check");
                        _installerSettings.GlobalOverrides.DisableVersionCheck = true;
                    };
                }
                _callback.SetSuccessMessage(_progress.Version, "Existing installation is up to date", onForceUpdate);
                return ExitCodes.UpToDate;
            }

            if (manifest.IsPatch)
            {
                _logger.Info("Patch installer");
                if (!_installerSettings.GlobalOverrides.DisableVersionCheck)
                {
                    // On a first install the right side is null, so a patch manifest fails here
                    // unless its FromVersion is also null or the version check is disabled.
                    if (manifest.FromVersion != _existingEnv?.BuildNumber)
                    {
                        throw new Exception("Mismatch patch version: this updater only upgrades from "
                                             + manifest.FromVersion + " to " + manifest.Version);
                    }
                }
            }

            if (_progress != null)
            {
                _progress.IsIndeterminate = true;
                _progress.MainText = "Installing...";
                _progress.SubText = "Checking prerequisites";
            }
            _callback.SetProgressState(_progress);

            // Yields once, so the method continues asynchronously after the progress state set
            // above.
            await Task.Yield();

            // The first unmet prerequisite ends the run with its own exit code and a failure
            // message; no exception is thrown, so no rollback runs, and nothing has been changed
            // yet.
            foreach (var pr in manifest.PreRequisites)
            {
                var prOk = await pr.IsFullFilledAsync(cancelToken);
                if (!prOk)
                {
                    _analytics.TrackEventCheckForUpdateInfo("Prerequisite failed: " + pr.ErrorMessage);
                    _logger.Error("Prerequisite failed: " + pr.ErrorMessage);
                    _callback.SetFailureMessage(_progress.Version, "Installation failed. One prerequisite is not fulfilled.",
                                                   pr.ErrorMessage, null);
                    return pr.ExitCode;
                }
            }

            // The last cancel point before the disk check, staging cleanup and crash recovery
            // start working on disk.
            cancelToken.ThrowIfCancellationRequested();

            // -------------------------------------------------------
            // Update-mode pre-staging disk space check
            // -------------------------------------------------------
            if (_existingEnv != null && Directory.Exists(_installPath))
            {
                // Staging needs about as much space as the current install. Example: a 2 GiB
                // install with 1.5 GiB free throws "Available: 1536 MB, Required: 2048 MB";
                // integer division rounds both figures down.
                long availableBytes = FileSystem.GetAvailableDiskSpaceBytes(_installPath);
                long requiredBytes = FileSystem.GetDirectorySizeBytes(_installPath); // staging = same size as current install
                if (availableBytes < requiredBytes)
                {
                    throw new Exception(
                        string.Format("Insufficient disk space for update. Available: {0} MB, ", availableBytes / (1024 * 1024))
                        + string.Format("Required: {0} MB (current install size for staging).", requiredBytes / (1024 * 1024)));
                }
            }

            // Clean up old staging dir from any previous attempt.
            FileSystem.TryToDeleteDirectory(_stagingPath, recursive: true);

            // -------------------------------------------------------
            // Crash recovery: if a prior update was killed mid-flight
            // (between backup and validation), restore live from .backup and
            // re-register the old product before running the new install.
            // -------------------------------------------------------
            var priorState = UpdateStateFile.Read(_logger);
            // Recovery runs with an empty _doneSteps and no settings backups, so only the
            // phase-gated steps of Rollback act; its result is ignored and the phase is reset so
            // this attempt starts clean.
            if (NeedsRecovery(priorState))
            {
                _logger.Warning(string.Format(
                    "Previous install was interrupted during {0}; ", priorState.Phase)
                    + "restoring old version from backup before retrying.");

                _reachedPhase = MapUpdatePhaseToInstallPhase(priorState.Phase);
                _serviceWasRunningBeforeTeardown = priorState.ServiceWasRunning;
                await Rollback();
                _reachedPhase = InstallPhase.PreCheck;
            }
            else
            {
                // The stale backup is deleted only when no recovery is pending, so a backup still
                // needed to restore an interrupted update is never discarded first.
                FileSystem.TryToDeleteDirectory(_backupPath, recursive: true);
            }

            // The per-user flag again comes from the hive reference; the check runs on the thread
            // pool and throws to abort the install.
            await Task.Run(() =>
                DataRootCheck.ThrowIfRecordedRootInside(_installPath, ReferenceEquals(_hk, Registry.CurrentUser), _logger));

            // Also remove staging/backup directories left inside the install directory.
            FileSystem.TryToDeleteDirectory(Path.Combine(_installPath, Path.GetFileName(_stagingPath)), recursive: true);
            // The nested names come from the sibling paths. Example: "C:\Apps\App" gives
            // "C:\Apps\App\App.staging" and "C:\Apps\App\App.backup".
            FileSystem.TryToDeleteDirectory(Path.Combine(_installPath, Path.GetFileName(_backupPath)), recursive: true);

            // AutoConfirm skips the prompt; a refusal is raised as a cancellation so ProcessAsync
            // reports it as canceled, after a Rollback that finds nothing to undo.
            if (_existingEnv != null && !_installerSettings.UISettings.AutoConfirm)
            {
                if (!_callback.AskForConfirmation(
                        "Do you want to replace your current version of Docker Desktop " + _existingEnv.Version
                        + " (" + _existingEnv.BuildNumber + ") with this new one "
                        + manifest.DisplayVersion + " (" + manifest.Version + ")?",
                        "Are you sure?"))
                {
                    _logger.Info("User canceled update");
                    // Thrown as a cancellation so ProcessAsync reports it as canceled (code 2),
                    // not as a failure; HandleD4WPackageAsync tracks the cancel.
                    throw new OperationCanceledException();
                }
            }

            // Must run before SetupBackendModeAndFeatures: with a single backend step it forces
            // UISettings.BackendMode, which the setup then uses.
            var backendModeFeaturesSteps = CheckBackendFeaturesVisibility(manifest);

            if (_installerSettings.UISettings.NoDesktopShortcut)
            {
                // Only optional shortcuts whose location contains the "[Desktop]" token are
                // disabled; mandatory ones stay enabled, and the component loop later drops the
                // disabled ones.
                foreach (var shortcut in manifest.Actions.OfType<ShortcutAction>()
                                               .Where(a => a.Location != null
                                                           && a.Location.Contains(@"[Desktop]")
                                                           && a.IsOptional))
                {
                    shortcut.Enabled = false;
                }
            }

            cancelToken.ThrowIfCancellationRequested();

            // The backend mode chosen here is read again by the service start mode and by the
            // install-settings normalization later on.
            SetupBackendModeAndFeatures(backendModeFeaturesSteps);
            _logger.Info("Selected backend mode: " + _installerSettings.UISettings.BackendMode);

            cancelToken.ThrowIfCancellationRequested();

            // Record the in-flight update so the next installer invocation can detect a
            // crash and recover. Updated by later phases.
            var state = new UpdateState
            {
                Phase = UpdatePhase.Staging,
                StagingPath = _stagingPath,
                LivePath = _installPath,
                BackupPath = _backupPath,
                FromVersion = _existingEnv?.BuildNumber ?? "",
                ToVersion = manifest.Version,
            };
            // Written before staging starts; NeedsRecovery ignores the Staging phase, so a crash
            // now leads only to staging being deleted on the next run. FromVersion is empty on a
            // first install.
            UpdateStateFile.Write(state, _logger);

            // -------------------------------------------------------
            // Phase 1: Staging
            // -------------------------------------------------------
            _logger.Info("Phase 1: Staging");
            _reachedPhase = InstallPhase.Staging;

            // Progress bands for an update: staging 0–25, teardown 25–35, backup 35–55, activation
            // 55–70, components 70–100; for a first install: staging 0–40, activation 40–70,
            // components 70–100.
            _progress.BeginPhase(0, _existingEnv != null ? 25 : 40);

            // Create a separate steps stack for the staging phase (unpack/patch)
            var stagingSteps = new Stack<IStep>();
            // The staging steps stack is local and never merged into _doneSteps, so Rollback does
            // not undo unpacking; it deletes the staging directory instead.
            _packagePreparation = new PackagePreparation(_progress, _analytics, _installerSettings, _hk, _callback,
                _logger, stagingSteps, _package, _stagingPath, cancelToken, _existingEnv);
            _packagePreparation.UseManifest(manifest);
            cancelToken.ThrowIfCancellationRequested();
            // Unpacks or patches into staging while live is still untouched, so a failure here
            // costs only the staging directory.
            await _packagePreparation.ExecuteUnpackOrPatchAsync();

            // -------------------------------------------------------
            // Signature verification (administrator, non-local builds)
            // -------------------------------------------------------
            if (Identity.IsAdministrator && !_version.IsLocalBuild())
            {
                // Only administrators on non-local builds verify signatures; every staged file is
                // checked against the fixed value passed here, and both unsigned and failed files
                // are listed in the InvalidDataException, which takes the normal failure path.
                _logger.Info("Verifying payload signatures");
                var sigResult = await AuthenticodeSignatureChecker.VerifyDirectoryAsync(
                    _stagingPath, "B6BD29272B07AD4D0F1322A739499D67CA3BAC3F", null, cancelToken);

                if (!sigResult.IsValid)
                {
                    var invalid = sigResult.UnsignedFiles.Concat(sigResult.FailedFiles);
                    throw new InvalidDataException(
                        "Some files are not correctly signed: " + string.Join(", ", invalid));
                }
            }

            // Backup is persisted before teardown starts, so a crash during teardown is recovered:
            // Backup maps to InstallPhase.Backup, which re-runs the old manifest.
            state.Phase = UpdatePhase.Backup;
            UpdateStateFile.Write(state, _logger);

            // -------------------------------------------------------
            // Phase 1b (update only): Teardown — record the running state and
            // uninstall the previous version.
            // -------------------------------------------------------
            if (_existingEnv != null)
            {
                _logger.Info("Phase 1b: Teardown");
                // Read before teardown stops anything, so it reflects what the user had running.
                _wasRunningBeforeInstall = DockerDesktopLauncher.IsRunning();
                // Only the first ServiceAction of the old manifest is queried for its running
                // state.
                var priorService = _existingManifest?.Actions.OfType<ServiceAction>().FirstOrDefault();
                if (priorService != null)
                {
                    using var svcMgr = new Service.Manager();
                    // The manager is disposed at the end of this block.
                    _serviceWasRunningBeforeTeardown = svcMgr.IsServiceActive(priorService.Name);
                }
                else
                {
                    // The previously installed manifest has no ServiceAction: there is no service state to record.
                    _logger.Info("No existing ServiceAction found; nothing to restore after this update");
                }

                // Persist the pre-teardown service state so that a recovery after a crash can pass it
                // through to Rollback.
                state.ServiceWasRunning = _serviceWasRunningBeforeTeardown;
                UpdateStateFile.Write(state, _logger);

                // Set before the uninstall, so a throw inside it makes Rollback re-run the old
                // manifest.
                _reachedPhase = InstallPhase.Teardown;
                _progress.BeginPhase(25, 35);

                _uninstallInfo = await PerformUninstall(cancelToken, manifest);

                // A backup directory that survives the earlier deletion, the recovery and teardown
                // is removed again; if it persists, the processes locking it are named in the
                // IOException, which fails the update before any live file moves.
                if (Directory.Exists(_backupPath))
                {
                    _logger.Warning(
                        $"Stale backup directory still present at '{_backupPath}' after teardown; removing.");
                    FileSystem.TryToDeleteDirectory(_backupPath, recursive: true);
                    if (Directory.Exists(_backupPath))
                    {
                        var locks = FileSystem.GetLockingProcesses(_backupPath);
                        var who = locks.Count > 0
                            ? string.Join(", ", locks)
                            : "an unknown process";
                        throw new IOException(
                            $"Cannot remove the leftover backup directory '{_backupPath}'. " +
                            $"Files are still locked by {who}. " +
                            "Please close the listed application(s) or restart your computer and try again.");
                    }
                }
            }

            // -------------------------------------------------------
            // Phase 2: Backup — file-by-file move of live → backup with byte progress
            // -------------------------------------------------------
            if (_existingEnv != null)
            {
                // Backup is set before the move starts, so Rollback also handles a partly moved
                // backup.
                _logger.Info("Phase 2: Backup (file-by-file move)");
                _reachedPhase = InstallPhase.Backup;

                _progress.MainText = "Backing up files...";
                _progress.BeginPhase(35, 55);
                // Progress<double> posts reports to the context captured here, so the thread-pool
                // move below can update the UI-bound progress.
                var backupProgress = new Progress<double>(percent => _progress.ProgressPercent = percent);
                try
                {
                    await Task.Run(() =>
                        FileSystem.MoveDirectoryContents(
                            _installPath, _backupPath, _logger, backupProgress));
                    _progress.ProgressPercent = 100;
                }
                catch (Exception ex)
                {
                    // If the backup move fails partway through, reverse the partial move (backup → live)
                    // so live is intact, then let the failure surface.
                    _logger.Error(string.Format("Phase 2 backup failed mid-move, reversing partial backup: {0}", ex));
                    try
                    {
                        // Moves back whatever already reached backup; a failure of this reversal
                        // is only logged, and the original exception is rethrown either way.
                        FileSystem.MoveDirectoryContents(_backupPath, _installPath, _logger);
                    }
                    catch (Exception reverseEx)
                    {
                        _logger.Error(string.Format("Partial backup reversal also failed: {0}", reverseEx));
                    }
                    throw;
                }

                // Activation is persisted only after the whole backup moved, so a crash mid-backup
                // is recovered as Backup.
                state.Phase = UpdatePhase.Activation;
                UpdateStateFile.Write(state, _logger);
            }

            // -------------------------------------------------------
            // Phase 3: Activation — file-by-file move of staging → live with byte progress
            // -------------------------------------------------------
            _logger.Info("Phase 3: Activation (file-by-file move)");
            _reachedPhase = InstallPhase.Activation;

            _progress.MainText = "Installing files...";
            // Activation starts where the previous band ended: 55 after a backup, 40 on a first
            // install.
            _progress.BeginPhase(_existingEnv != null ? 55 : 40, 70);
            var activationProgress = new Progress<double>(percent => _progress.ProgressPercent = percent);
            // Staging is moved, not copied, into live, so after this point the new files exist
            // only in live.
            await Task.Run(() =>
                FileSystem.MoveDirectoryContents(
                    _stagingPath, _installPath, _logger, activationProgress));
            // Staging may retain an empty directory; clean it up
            FileSystem.TryToDeleteDirectory(_stagingPath, recursive: true);
            _progress.ProgressPercent = 100;

            state.Phase = UpdatePhase.Components;
            UpdateStateFile.Write(state, _logger);

            // -------------------------------------------------------
            // Phase 4: Initialize — component actions (binlinks, services, etc.)
            // -------------------------------------------------------
            _logger.Info("Phase 4: Components");
            _reachedPhase = InstallPhase.Components;

            // Install settings come first because they set _alwaysRunService for the service
            // action below; all three record each file's prior contents through WriteSettingsFile,
            // so Rollback can put them back.
            UpdateInstallSettings();
            UpdateRegistrySettings();
            UpdateAdminSettings();

            if (_progress != null)
            {
                _progress.MainText = "Installing...";
                _progress.SubText = "Installing components";
            }
            _callback.SetProgressState(_progress);

            // Distribute the 30% range across component weights (ExecActions weigh 8x).
            var newSteps = manifest.Actions.Where(a => !a.IsOptional || a.Enabled).ToList();
            // The 30-point band from 70 to 100 is split by weight. Example: one ExecAction and two
            // other actions weigh 8+1+1=10, so the ExecAction gets 70–94 and the others 94–97 and
            // 97–100.
            var newWeights = newSteps.Select(a => a is ExecAction ? 8.0 : 1.0).ToList();
            var newTotalWeight = newWeights.Sum();
            var newPhaseStart = 70.0;

            for (int i = 0; i < newSteps.Count; i++)
            {
                var action = newSteps[i];

                // Set service start mode based on existing settings
                if (action.GetType() == typeof(ServiceAction))
                {
                    // Exact-type match only; the service receives the running state recorded
                    // before teardown, which is false when the old manifest had no service or on a
                    // first install.
                    var svcAction = (ServiceAction)action;

                    // Record whether the service was running before we touched anything.
                    svcAction.WasRunningBeforeUpdate = _serviceWasRunningBeforeTeardown;

                    // The service starts on demand unless it should always run or the backend needs it.
                    if (!_alwaysRunService
                        && _installerSettings.UISettings.BackendMode != "windows"
                        && _installerSettings.UISettings.BackendMode != "hyper-v")
                    {
                        // Demand start applies unless the service should always run or the backend
                        // is windows or hyper-v; in those cases the manifest's start mode stays as
                        // it is.
                        svcAction.StartMode = "demand";
                    }
                }

                action.BasePath = _installPath;  // new install's destination
                action.Info = _uninstallInfo;     // paths and filenames we need to remove from the old install
                action.Analytics = _analytics;
                action.Log = new Logger("InstallWorkflow-" + action.GetType().Name);

                // componentEnd becomes the next start, so the bands chain and the last one ends at
                // 100 within rounding.
                var componentEnd = newPhaseStart + (30.0 * newWeights[i] / newTotalWeight);

                if (_progress != null)
                {
                    _progress.BeginPhase(newPhaseStart, componentEnd);
                    if (action is ExecAction execStep)
                    {
                        // An ExecAction reports into its own sub-band; the other actions jump to
                        // 100 once done.
                        execStep.Progress = new Progress<double>(pct => _progress.ProgressPercent = pct);
                    }
                }

                try
                {
                    _logger.Info("Deploying component " + action.GetType());
                    _progress.SubText = "Deploying component: " + action.Description;
                    await action.DoAsync(cancelToken);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown unwrapped so ProcessAsync still classifies it as a
                    // cancel.
                    throw;
                }
                catch (Exception exc)
                {
                    throw new Exception(string.Format("Component {0} failed: ", action.GetType()) + exc.Message, exc);
                }

                // Pushed only after success, so Rollback never undoes a component that did not
                // finish.
                _doneSteps.Push(action);

                if (_progress != null)
                {
                    _progress.ProgressPercent = 100;
                }

                newPhaseStart = componentEnd;
                // Checked between components, so a cancel stops after the current one and rolls
                // back everything pushed so far.
                cancelToken.ThrowIfCancellationRequested();
            }

            // Register new product
            try
            {
                _logger.Info("Registering new product");
                RegisterProductStep.Register(_installPath, manifest, _hk, _installerSettings);
                // Registration failure is wrapped and fatal; the flag stays false, so Rollback
                // does not try to unregister.
                _newProductRegistered = true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to register product: " + ex.Message, ex);
            }

            // Unregister old product (non-fatal)
            if (_existingEnv != null && _existingManifest != null
                && _existingManifest.RegistryKey != manifest.RegistryKey)
            {
                // The old entry is removed only when its key differs from the new one, from the
                // hive the old install came from; a failure here is logged and the install goes
                // on.
                try
                {
                    _logger.Info("Unregistering old product");
                    var oldIsPerUser = !_existingEnv.FromLocalMachine;
                    RegisterProductStep.Unregister(_existingManifest, oldIsPerUser ? Registry.CurrentUser : Registry.LocalMachine);
                }
                catch (Exception ex)
                {
                    _logger.Error(string.Format("Failed to unregister old product: {0}", ex));
                }
            }

            // -------------------------------------------------------
            // Phase 5: Validation
            // -------------------------------------------------------
            state.Phase = UpdatePhase.Validation;
            // Validation is persisted before the checks, so a crash during them still counts as
            // recoverable.
            UpdateStateFile.Write(state, _logger);

            _logger.Info("Phase 5: Validation");
            // Validation only checks that the two key binaries exist and can be opened; a failure
            // throws into the full rollback.
            _reachedPhase = InstallPhase.Validation;

            var keyBinaries = new[]
            {
                Path.Combine(_installPath, "resources", "Docker Desktop.exe"),
                Path.Combine(_installPath, "resources", "com.docker.backend.exe"),
            };

            foreach (var path in keyBinaries)
            {
                if (!File.Exists(path))
                {
                    throw new Exception("Validation failed: key binary not found: " + path);
                }
                // Try to open read-only to verify nothing is obviously corrupt/truncated
                try
                {
                    // Opened for reading and closed at once; the read-only share stops the check
                    // from failing when another reader holds the file.
                    using var _ = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
                catch (Exception ex)
                {
                    throw new Exception("Validation failed: cannot open binary " + path + ": " + ex.Message, ex);
                }
            }

            // Cleanup is persisted, and NeedsRecovery ignores it, so from here on a crash no
            // longer triggers a restore.
            state.Phase = UpdatePhase.Cleanup;
            UpdateStateFile.Write(state, _logger);

            // -------------------------------------------------------
            // Phase 6: Cleanup — remove .backup
            // -------------------------------------------------------
            _logger.Info("Phase 6: Cleanup");
            _reachedPhase = InstallPhase.Cleanup;

            // The backup deletion is started but not awaited, so its outcome is not observed here;
            // the state file is deleted right after, so the next run also treats any leftover
            // backup as stale and removes it.
            if (_existingEnv != null)
            {
                // Run deletion off the UI thread: the backup dir may contain tens of
                // thousands of files. Failure is non-fatal.
                _ = Task.Run(() => FileSystem.TryToDeleteDirectory(_backupPath, recursive: true));
            }

            // The install succeeded: remove the update state so the next install does not try to recover.
            UpdateStateFile.Delete(_logger);

            // Ask Explorer to reload its cached icons for the new executable.
            try
            {
                // Failure to refresh icons is only a warning; it cannot fail an install that
                // already succeeded.
                ShellNotify.IconsChanged(Path.Combine(_installPath, "Docker Desktop.exe"), _logger);
                _logger.Info("Asked Explorer to reload its cached icons");
            }
            catch (Exception ex)
            {
                _logger.Warning(string.Format("Failed to refresh shell icons: {0}", ex));
            }

            _logger.Info("Installation succeeded");
            // Success analytics are awaited before the success message is shown.
            await _analytics.TrackEventInstallFinished();

            _callback.SetSuccessMessage(_progress.Version, "Installation succeeded");
            return ExitCodes.Success;
        }

        /// <summary>
        /// Changes nothing unless backend mode could be detected from an earlier installation's
        /// files, so a first install with no settings keeps the default mode and the step flags as
        /// they are.
        /// </summary>
        private void SetupBackendModeAndFeatures(List<EnableFeaturesAction> backendModeFeaturesSteps)
        {
            // Detect backend mode from existing settings (update case), leave unset for first install (use default)
            var detectedMode = DetectExistingBackendMode();
            if (detectedMode != null)
            {
                _logger.Info("backend mode detected from existing settings: " + detectedMode);
                // An explicitly chosen backend mode wins over the detected one; the detected mode
                // fills only an empty value.
                if (string.IsNullOrEmpty(_installerSettings.UISettings.BackendMode))
                {
                    _installerSettings.UISettings.BackendMode = detectedMode;
                }
                // The architecture fallback may replace the mode, so the effective mode is read
                // again after it.
                Program.ApplyArchitectureBackendFallback(_installerSettings, _logger,
                    System.Runtime.InteropServices.RuntimeInformation.OSArchitecture);

                // Activate only the EnableFeaturesAction matching the backend mode
                var effectiveMode = _installerSettings.UISettings.BackendMode;
                if (backendModeFeaturesSteps != null)
                {
                    foreach (var step in backendModeFeaturesSteps)
                    {
                        // A step stays enabled only if it matches the effective mode and was
                        // mandatory or already enabled; every step then becomes optional, so the
                        // component filter drops the disabled ones. Example: optional enabled
                        // steps for wsl-2 and hyper-v with mode hyper-v leave only hyper-v
                        // enabled.
                        step.Enabled = step.BackendMode == effectiveMode
                                       && (!step.IsOptional || step.Enabled);
                        step.IsOptional = true;
                    }
                }
            }
        }

        private string DetectExistingBackendMode()
        {
            // Settings may, in priority, come either from the SettingStore.json file or the settings.json one.
            // In addition, if none of these files are in place, we may still find the install-settings.json if the existing installation
            // was done by a custom installer.
            var storeExists = File.Exists(Paths.SettingsStoreJson);
            // settings-store.json wins over settings.json when both exist, and the flag tells
            // GetBackendMode to use its capitalized key names.
            if (storeExists || File.Exists(Paths.SettingsJson))
            {
                _logger.Info("settings from previous installation exist: match the backend mode to that");
                var path = storeExists ? Paths.SettingsStoreJson : Paths.SettingsJson;
                return GetBackendMode(File.ReadAllText(path), storeExists);
            }
            // No user settings yet: fall back to install-settings.json.
            var installSettings = InstallSettingsPath;
            if (File.Exists(installSettings) && new FileInfo(installSettings).Length > 0)
            {
                try
                {
                    // Install-settings parse errors are caught and logged, giving null so the
                    // default mode applies.
                    var mode = GetBackendModeFromInstallSettings(File.ReadAllText(installSettings));
                    if (mode != null)
                    {
                        _logger.Info("no user settings found: match the backend mode to " + installSettings);
                    }
                    return mode;
                }
                catch (Exception ex)
                {
                    _logger.Warning("could not read backend mode from " + installSettings + ": " + ex.Message);
                }
            }
            return null;
        }

        // Map a custom installer's install-settings.json to the matching backend mode.
        // Returns null when that file carries no backend indication, so the default applies.
        internal static string GetBackendModeFromInstallSettings(string installSettings)
        {
            // Returns null when none of the four backend keys is present, so unrelated content
            // does not force "wsl-2". Example: {"licenseTermsVersion":2} gives null;
            // {"engineTypeWindows":"hyper-v"} gives "hyper-v".
            var root = JObject.Parse(installSettings);
            if (!root.ContainsKey("useWindowsContainers") && !root.ContainsKey("engineTypeWindows")
                && !root.ContainsKey("useLibkrun") && !root.ContainsKey("wslEngineEnabled"))
            {
                return null;
            }
            return GetBackendMode(installSettings, false);
        }

        // The per-user install-settings for a current-user install, the machine-wide one otherwise.
        private string InstallSettingsPath => ReferenceEquals(_hk, Registry.CurrentUser)
            ? Paths.PerUserInstallSettingsJson : Paths.InstallSettingsJson;

        // Exposed for testing.
        internal static void NormalizeEngineSettings(IDictionary<string, object> s, string backendMode,
            bool noWinContainers)
        {
            // A chosen mode replaces both engine keys. Example: mode "wsl-2" over
            // {"useWindowsContainers":true} removes it and sets engineTypeWindows to "wsl2"; with
            // noWinContainers it also sets noWindowsContainers. An unknown mode removes both keys
            // and adds neither.
            if (!string.IsNullOrEmpty(backendMode))
            {
                s.Remove("useWindowsContainers");
                s.Remove("engineTypeWindows");
                switch (backendMode)
                {
                    case "windows": s["useWindowsContainers"] = true; break;
                    case "docker-vmm": s["engineTypeWindows"] = "docker-vmm"; break;
                    case "hyper-v": s["engineTypeWindows"] = "hyper-v"; break;
                    case "wsl-2": s["engineTypeWindows"] = "wsl2"; break;
                }
            }
            // With no chosen mode, an existing truthy useWindowsContainers is kept and wins over
            // noWinContainers, removing any noWindowsContainers key.
            var windowsContainers = backendMode == "windows"
                || (string.IsNullOrEmpty(backendMode) && IsTruthy(s, "useWindowsContainers"));
            if (windowsContainers)
            {
                s["useWindowsContainers"] = true;
                s.Remove("noWindowsContainers");
            }
            else if (noWinContainers)
            {
                s["noWindowsContainers"] = true;
                s.Remove("useWindowsContainers");
            }
        }

        // JSON.NET bool or its string form; false for a missing key.
        internal static bool IsTruthy(IDictionary<string, object> d, string key)
        {
            // A bool is taken as is, the string "true" in any case counts, and a null value or a
            // missing key gives false.
            if (!d.TryGetValue(key, out var v)) { return false; }
            if (v is bool b) { return b; }
            return string.Equals(v?.ToString(), "true", StringComparison.OrdinalIgnoreCase);
        }

        // settings.json and settings-store.json use different key names for the same settings.
        internal static string GetBackendMode(string settings, bool fromSettingsStore)
        {
            // settings.json uses camelCase keys and settings-store.json PascalCase ones; only the
            // names differ, the precedence below is the same.
            var useWindowsContainersKey = "useWindowsContainers";
            var engineTypeWindows = "engineTypeWindows";
            var wslEngineEnabledKey = "wslEngineEnabled";
            var useLibkrunKey = "useLibkrun";
            if (fromSettingsStore)
            {
                useWindowsContainersKey = "UseWindowsContainers";
                engineTypeWindows = "EngineTypeWindows";
                wslEngineEnabledKey = "WslEngineEnabled";
                useLibkrunKey = "UseLibkrun";
            }

            // Precedence: Windows containers, then engineTypeWindows, then the legacy libkrun
            // flag, then a false WSL flag; anything else is "wsl-2". Example:
            // {"EngineTypeWindows":"docker-vmm"} read as a settings store gives "docker-vmm".
            var root = JObject.Parse(settings);
            if (root.ContainsKey(useWindowsContainersKey) && root.Value<bool>(useWindowsContainersKey))
            {
                return "windows";
            }
            // Any engine value other than the two named ones, including an unknown one, maps to
            // "wsl-2".
            if (root.ContainsKey(engineTypeWindows))
            {
                switch (root.Value<string>(engineTypeWindows))
                {
                    case "docker-vmm": return "docker-vmm";
                    case "hyper-v": return "hyper-v";
                    case "wsl2": return "wsl-2";
                    default: return "wsl-2";
                }
            }
            // Legacy Linux engine settings, before engineTypeWindows.
            if (root.ContainsKey(useLibkrunKey) && root.Value<bool>(useLibkrunKey))
            {
                // A true libkrun flag counts only when no engine type is recorded.
                return "docker-vmm";
            }
            // Only an explicit false WSL flag gives hyper-v; a missing key falls through to the
            // default.
            if (root.ContainsKey(wslEngineEnabledKey) && !root.Value<bool>(wslEngineEnabledKey))
            {
                return "hyper-v";
            }
            return "wsl-2";
        }

        // Step provenance enables filtering out based on available back-ends
        private List<EnableFeaturesAction> CheckBackendFeaturesVisibility(Manifest manifest)
        {
            // Windows containers need no feature steps, so null is returned and
            // SetupBackendModeAndFeatures then skips the step flags.
            if(_installerSettings.UISettings.BackendMode == "windows")
            {
                return null; // Features are not required for Windows Containers, so no need to return them
            }
            // Exact EnableFeaturesAction type with a non-empty BackendMode; steps with an empty
            // mode stay untouched by backend selection.
            var backendModeFeaturesSteps = manifest.Actions.Where(a => a.GetType() == typeof(EnableFeaturesAction))
                                             .Cast<EnableFeaturesAction>()
                                             .Where(a => a.BackendMode != "")
                                             .ToList();
            // Automatically enable the mandatory backend mode when only one applies. Single step
            // means only one backend mode available to install on this host.
            if (backendModeFeaturesSteps.Count() == 1)
            {
                // With only one backend available the step is made mandatory and enabled and its
                // mode overrides any chosen mode; SetupBackendModeAndFeatures later keeps it,
                // since a mandatory matching step stays enabled.
                backendModeFeaturesSteps[0].IsOptional = false;
                backendModeFeaturesSteps[0].Enabled = true;
                _installerSettings.UISettings.BackendMode = backendModeFeaturesSteps[0].BackendMode;
            }
            return backendModeFeaturesSteps;
        }

        /// <summary>
        /// Does nothing when no admin settings were given; otherwise the JSON is parsed and
        /// re-serialized indented, so invalid JSON throws here and fails the components phase into
        /// a rollback.
        /// </summary>
        private void UpdateAdminSettings()
        {
            if (string.IsNullOrEmpty(_installerSettings.UISettings.AdminSettings))
                return;

            _logger.Info("Saving " + Paths.AdminSettingsJson);
            var realizedConfig = JsonConvert.DeserializeObject(_installerSettings.UISettings.AdminSettings);
            var adminSettingsText = JsonConvert.SerializeObject(realizedConfig, Formatting.Indented);
            WriteSettingsFile(Paths.AdminSettingsJson, adminSettingsText);
        }

        private void UpdateInstallSettings()
        {
            // Merge over the existing install-settings so settings already written there are kept.
            var installSettings = InstallSettingsPath;
            // InstallSettingsPath picks the per-user file for a current-user hive and the machine
            // file otherwise; an unreadable file is logged and treated as empty, so only the new
            // values are written.
            var installSettingsJson = new System.Collections.Generic.Dictionary<string, object>();
            if (File.Exists(installSettings) && new FileInfo(installSettings).Length > 0)
            {
                _logger.Info("Reading existing install-settings");
                try
                {
                    // The file's existing keys are kept and only the keys set below overwrite
                    // them.
                    installSettingsJson = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, object>>(File.ReadAllText(installSettings));
                }
                catch (Exception ex)
                {
                    _logger.Warning($"could not read existing install-settings: {ex}");
                }
            }
            // Engine keys are normalized against the effective backend mode before the other
            // values are merged in.
            NormalizeEngineSettings(installSettingsJson, _installerSettings.UISettings.BackendMode, _installerSettings.UISettings.NoWindowsContainers);
            if (_installerSettings.UISettings.AcceptLicense)
            {
                installSettingsJson["licenseTermsVersion"] = 2;
            }

            if (_installerSettings.UISettings.AlwaysRunService)
            {
                installSettingsJson["alwaysRunService"] = true;
            }
            // Read back from the merged map, so an alwaysRunService already in the file stays in
            // effect even when the current choice leaves it unset.
            _alwaysRunService = IsTruthy(installSettingsJson, "alwaysRunService");

            var proxyHttpMode = _installerSettings.UISettings.ProxyHttpMode;
            if (!string.IsNullOrEmpty(proxyHttpMode))
            {
                installSettingsJson["proxyHttpMode"] = proxyHttpMode;
            }
            var overridehttp = _installerSettings.UISettings.OverrideProxyHttp;
            if (!string.IsNullOrEmpty(overridehttp))
            {
                installSettingsJson["overrideProxyHttp"] = overridehttp;
            }
            var overrideproxyhttps = _installerSettings.UISettings.OverrideProxyHttps;
            if (!string.IsNullOrEmpty(overrideproxyhttps))
            {
                installSettingsJson["overrideProxyHttps"] = overrideproxyhttps;
            }
            var overrideProxyExclude = _installerSettings.UISettings.OverrideProxyExclude;
            if (!string.IsNullOrEmpty(overrideProxyExclude))
            {
                installSettingsJson["overrideProxyExclude"] = overrideProxyExclude;
            }
            var overrideProxyPAC = _installerSettings.UISettings.OverrideProxyPAC;
            if (!string.IsNullOrEmpty(overrideProxyPAC))
            {
                installSettingsJson["overrideProxyPAC"] = overrideProxyPAC;
            }
            var overrideProxyEmbeddedPAC = _installerSettings.UISettings.OverrideProxyEmbeddedPAC;
            if (!string.IsNullOrEmpty(overrideProxyEmbeddedPAC))
            {
                installSettingsJson["overrideProxyEmbeddedPAC"] = overrideProxyEmbeddedPAC;
            }
            if (_installerSettings.UISettings.ProxyEnableKerberosNTLM)
            {
                installSettingsJson["proxyEnableKerberosNTLM"] = true;
            }

            var wslDefaultDataRoot = _installerSettings.UISettings.WSLDefaultDataRoot;
            if (!string.IsNullOrEmpty(wslDefaultDataRoot))
            {
                installSettingsJson["wslDefaultDataRoot"] = wslDefaultDataRoot;
            }
            var hyperVDefaultDataRoot = _installerSettings.UISettings.HyperVDefaultDataRoot;
            if (!string.IsNullOrEmpty(hyperVDefaultDataRoot))
            {
                installSettingsJson["hyperVDefaultDataRoot"] = hyperVDefaultDataRoot;
            }
            var windowsContainersDefaultDataRoot = _installerSettings.UISettings.WindowsContainersDefaultDataRoot;
            if (!string.IsNullOrEmpty(windowsContainersDefaultDataRoot))
            {
                installSettingsJson["windowsContainersDefaultDataRoot"] = windowsContainersDefaultDataRoot;
            }

            // Nothing to pass on: leave any existing install-settings.json untouched.
            if (installSettingsJson.Count == 0)
            {
                // With nothing to write the file is left alone and no backup entry is recorded, so
                // Rollback has nothing to restore for it.
                return;
            }
            _logger.Info("Saving " + installSettings);
            var installSettingsText = JsonConvert.SerializeObject(installSettingsJson, Formatting.Indented);
            WriteSettingsFile(installSettings, installSettingsText);
        }

        private void UpdateRegistrySettings()
        {
            var allowedOrg = _installerSettings.UISettings.AllowedOrg;
            if (string.IsNullOrEmpty(allowedOrg))
                return;

            // Replaces the whole registry file with a single allowed organization; other content
            // is not merged.
            var registryContents = new System.Collections.Generic.Dictionary<string, object> { { "allowedOrgs", new string[] { allowedOrg } } };

            _logger.Info("Saving " + Paths.RegistryJson);
            var registrySettingsText = JsonConvert.SerializeObject(registryContents, Formatting.Indented);
            WriteSettingsFile(Paths.RegistryJson, registrySettingsText);
        }

        // Write a user-settings file, capturing its prior contents (or its absence) so a failed update can
        // restore it (Rollback -> RestoreSettingsFiles). These files are not covered by the install-tree backup.
        internal void WriteSettingsFile(string path, string json)
        {
            // Any read error other than a missing file or folder propagates before the backup
            // entry is added, so the file is then not written either.
            byte[] original = null;
            try { original = File.ReadAllBytes(path); }
            catch (FileNotFoundException) { /* did not exist before: rollback deletes it */ }
            catch (DirectoryNotFoundException) { /* did not exist before: rollback deletes it */ }
            _settingsBackups.Add((path, original));
            // Writing the same path twice adds two entries; RestoreSettingsFiles walks newest
            // first, so the oldest contents are written last and win.
            File.WriteAllText(path, json);
        }

        // Restore settings files written this update to their prior contents, newest first.
        internal void RestoreSettingsFiles()
        {
            // Newest first: for a path written twice, the first entry's contents, the state before
            // this update, are the last ones applied.
            for (var i = _settingsBackups.Count - 1; i >= 0; i--)
            {
                var (path, original) = _settingsBackups[i];
                try
                {
                    if (original == null)
                    {
                        if (File.Exists(path)) { File.Delete(path); }
                    }
                    else
                    {
                        File.WriteAllBytes(path, original);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(string.Format("Rollback: failed to restore {0}: {1}", path, ex));
                }
            }
            // Cleared afterwards, so a second Rollback does not restore the same files again.
            _settingsBackups.Clear();
        }

        /// <summary>
        /// Returns BuildComparer's answer as is; the up-to-date check negates it.
        /// </summary>
        private static bool IsVersionSuperior(string existingVer, string newVer)
        {
            var bc = new Core.UpdateDownloader.BuildComparer();
            return bc.IsVersionSuperior(existingVer, newVer);
        }

        /// <summary>
        /// Values are ordered and compared with &gt;= in Rollback, so inserting or reordering
        /// members changes which rollback steps run.
        /// </summary>
        internal enum InstallPhase
        {
            None = 0,
            PreCheck = 1,
            Staging = 2,
            Teardown = 3,
            Backup = 4,
            Activation = 5,
            Components = 6,
            Validation = 7,
            Cleanup = 8
        }
    }
}
