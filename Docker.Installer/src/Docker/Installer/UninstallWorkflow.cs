using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Docker.Core.Logging;
using Docker.Installer.Analytics;
using Microsoft.Win32;

namespace Docker.Installer
{
    /// <summary>
    /// What an uninstall took down, handed to the steps of the version installed after it.
    /// </summary>
    public class UninstallInfo
    {
        /// <summary>Where the removed version was installed.</summary>
        public string BasePath { get; set; }
    }

    /// <summary>
    /// Removes an installation. As the teardown of an update (a new manifest is given, or
    /// isUpdate) it runs the before-update hooks and undoes the installed steps, and leaves the
    /// files, the registration and the user data to the update. A full uninstall runs the
    /// before-uninstall hooks (the before-update ones when the data is kept), undoes the steps,
    /// deletes the files except newInstallPath, unregisters the product and, unless keepData,
    /// deletes the user's data.
    /// </summary>
    internal class UninstallWorkflow : IWizardStateMachine
    {
        private readonly IAnalytics _analytics;
        private readonly ExistingInstallation _existing;
        private readonly Manifest _installed;
        private readonly bool _keepData;
        private readonly string _newInstallPath;
        private readonly bool _update;
        private readonly bool _standalone;
        private readonly ILogger _logger = new Logger(nameof(UninstallWorkflow));
        private WizardProgress _progress;
        private IWizardVisualStateCallback _callback;

        public UninstallWorkflow(IAnalytics analytics, ExistingInstallation existing, Manifest installed, Manifest newManifest,
            bool keepData = false, string newInstallPath = null, WizardProgress progress = null, bool isUpdate = false)
        {
            _analytics = analytics;
            _existing = existing;
            _installed = installed;
            _keepData = keepData;
            _newInstallPath = newInstallPath;
            _progress = progress;
            _update = isUpdate || newManifest != null;
            _standalone = !_update && progress == null;
        }

        public string Title => "Uninstalling Docker Desktop";

        public UninstallInfo Info { get; private set; }

        public void Initialize(IWizardVisualStateCallback callback)
        {
            _callback = callback;
        }

        public async Task<int> ProcessAsync(CancellationToken cancelToken)
        {
            _progress = _progress ?? new WizardProgress();
            if (_existing == null || _installed == null)
            {
                _callback.SetFailureMessage(_progress.Version, "Uninstall failed", "Docker Desktop is not installed.");
                return ExitCodes.Failed;
            }
            _progress.Version = _existing.Version;
            _progress.MainText = _update ? "Removing the previous version..." : "Uninstalling...";
            _progress.IsIndeterminate = true;
            _callback.SetProgressState(_progress);
            Info = new UninstallInfo { BasePath = _existing.BasePath };

            try
            {
                await RunHooksAsync(_update || _keepData ? _installed.BeforeUpdateActions : _installed.BeforeUninstallActions, cancelToken);
                await UndoStepsAsync();
                if (!_update)
                {
                    cancelToken.ThrowIfCancellationRequested();
                    DeleteInstalledFiles();
                    RegisterProductStep.Unregister(_installed, _existing.FromLocalMachine ? Registry.LocalMachine : Registry.CurrentUser);
                    if (!_keepData)
                    {
                        DeleteUserData();
                    }
                }
            }
            catch (Exception e) when (!_update)
            {
                _logger.Error($"Uninstall failed: {e}");
                var canceled = e is OperationCanceledException;
                _callback.SetFailureMessage(_progress.Version, canceled ? "Uninstall canceled" : "Uninstall failed", canceled ? "" : e.Message);
                return canceled ? ExitCodes.Cancelled : ExitCodes.Failed;
            }

            _logger.Info("Uninstall succeeded");
            if (_standalone)
            {
                _callback.SetSuccessMessage(_progress.Version, "Docker Desktop was uninstalled");
            }
            return ExitCodes.Success;
        }

        /// <summary>
        /// A failing hook is logged and the removal goes on: a broken installation must still be
        /// removable.
        /// </summary>
        private async Task RunHooksAsync(IEnumerable<IStep> hooks, CancellationToken cancelToken)
        {
            foreach (var hook in hooks)
            {
                Prepare(hook);
                _progress.SubText = hook.Description;
                try
                {
                    await hook.DoAsync(cancelToken);
                }
                catch (Exception e) when (!(e is OperationCanceledException))
                {
                    _logger.Warning($"{hook.Description} failed: {e.Message}");
                }
            }
        }

        /// <summary>
        /// The installed steps are undone last to first; one that fails is logged and the others
        /// still run.
        /// </summary>
        private async Task UndoStepsAsync()
        {
            foreach (var step in _installed.Actions.Reverse())
            {
                Prepare(step);
                _progress.SubText = "Removing component: " + step.Description;
                try
                {
                    await step.UndoAsync();
                }
                catch (Exception e)
                {
                    _analytics.TrackEventFailToUninstall(new Exception("Undo action failed: " + e.Message, e));
                    _logger.Error($"Removing component {step.GetType().Name} failed: {e}");
                }
            }
        }

        private void Prepare(IStep step)
        {
            step.BasePath = _existing.BasePath;
            step.Info = Info;
            step.Analytics = _analytics;
            step.Log = new Logger("Uninstall-" + step.GetType().Name);
        }

        private void DeleteInstalledFiles()
        {
            var basePath = _existing.BasePath;
            if (string.IsNullOrEmpty(basePath) || !Directory.Exists(basePath))
            {
                return;
            }
            _progress.SubText = "Deleting files";
            _logger.Info("Deleting " + basePath);
            if (string.IsNullOrEmpty(_newInstallPath) || !Paths.IsUnder(_newInstallPath, basePath))
            {
                FileSystem.TryToDeleteDirectory(basePath, ignoreErrors: false);
                return;
            }
            // The new installation lives inside the old folder: keep it and everything above it.
            foreach (var entry in Directory.EnumerateFileSystemEntries(basePath).ToList())
            {
                if (Paths.IsUnder(_newInstallPath, entry))
                {
                    continue;
                }
                if (Directory.Exists(entry))
                {
                    FileSystem.TryToDeleteDirectory(entry, ignoreErrors: false);
                }
                else
                {
                    File.Delete(entry);
                }
            }
        }

        /// <summary>
        /// Deletes the user's settings and data, keeping the roaming files listed in
        /// Paths.RoamingApplicationDataKeptOnUninstall.
        /// </summary>
        private void DeleteUserData()
        {
            _progress.SubText = "Deleting data";
            _logger.Info("Deleting user data");
            FileSystem.TryToDeleteDirectory(Paths.LocalApplicationData);
            FileSystem.TryToDeleteDirectory(Paths.LocalRoamingElectronData);
            var roaming = Paths.LocalRoamingApplicationData;
            foreach (var entry in Directory.EnumerateFileSystemEntries(roaming).ToList())
            {
                if (Paths.RoamingApplicationDataKeptOnUninstall.Contains(Path.GetFileName(entry)))
                {
                    continue;
                }
                if (Directory.Exists(entry))
                {
                    FileSystem.TryToDeleteDirectory(entry);
                }
                else
                {
                    File.Delete(entry);
                }
            }
        }
    }
}
