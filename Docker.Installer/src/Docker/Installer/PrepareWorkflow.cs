/*
 * Runs the prepare-only flow for an installer package. It checks that a prepare directory is
 * configured, builds the manifest, and for patch manifests requires the existing installation's
 * build to match the patch's source version. It then hands unpacking or patching to
 * PackagePreparation. That object shares this class's stack of completed steps, so any failure or
 * cancellation pops and undoes those steps newest first before the outcome goes to the callback.
 * Initialize must be called before ProcessAsync, and the result is returned as an ExitCodes value.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Docker.Core.Logging;
using Docker.Installer.Analytics;
using Microsoft.Win32;

namespace Docker.Installer
{
    internal class PrepareWorkflow : IWizardStateMachine
    {
        private readonly IAnalytics _analytics;
        private readonly InstallerSettings _installerSettings;
        private readonly IManifestBuilder _manifestBuilder;
        private readonly string _package;
        private readonly RegistryKey _hk;
        private readonly ExistingInstallation _existingInstallation;
        private readonly Logger _logger = new Logger("PrepareWorkflow");
        private IWizardVisualStateCallback _callback;
        private WizardProgress _progress;
        private PackagePreparation _packagePreparation;
        /// <summary>
        /// PackagePreparation receives this stack and pushes each step it completes; Rollback pops
        /// them so undo runs in reverse order.
        /// </summary>
        private readonly Stack<IStep> _doneSteps = new Stack<IStep>();

        public PrepareWorkflow(string package, IAnalytics analytics, RegistryKey hk, InstallerSettings installerSettings, IManifestBuilder manifestBuilder, ExistingInstallation existingInstallation)
        {
            _analytics = analytics;
            _hk = hk;
            _installerSettings = installerSettings;
            _manifestBuilder = manifestBuilder;
            _package = package;
            _existingInstallation = existingInstallation;
        }

        public string Title => $"Preparing Docker Desktop {new Docker.Core.Version()?.ToString()}";

        public void Initialize(IWizardVisualStateCallback callback)
        {
            _callback = callback;
        }

        public void OnOptionsSelected()
        {
        }

        /// <summary>
        /// Cancellation is caught before the general handler, so it yields ExitCodes.Cancelled with
        /// an empty detail message. Any other exception yields ExitCodes.Failed with its message
        /// and stack trace; both paths roll back first.
        /// </summary>
        public async Task<int> ProcessAsync(CancellationToken cancelToken)
        {
            // Created before validation so the failure path has a progress object to read the
            // version from.
            _progress = new WizardProgress();
            var prepareDir = _installerSettings.GlobalOverrides.PrepareDir;
            if (string.IsNullOrEmpty(_installerSettings.GlobalOverrides.PrepareDir))
            {
                _logger.Error("PrepareDir is not specified in InstallerSettings");
                _callback.SetFailureMessage(_progress.Version, "Preparation failed", "PrepareDir must be specified in InstallerSettings");
                return ExitCodes.Failed;
            }

            // Built per run with the cancel token and the shared done-steps stack, so steps it
            // completes become visible to Rollback here.
            _packagePreparation = new PackagePreparation(
                _progress, _analytics, _installerSettings, _hk,
                _callback, _logger, _doneSteps, _package, prepareDir, cancelToken, _existingInstallation);
            _logger.Info($"Using package: {_package}");

            try
            {
                cancelToken.ThrowIfCancellationRequested();

                return await DoPreparePackageAsync();

            }
            catch (OperationCanceledException)
            {
                await Rollback();
                _callback.SetFailureMessage(_progress.Version, "Preparation canceled", "");
                return ExitCodes.Cancelled;
            }
            catch (Exception ex)
            {
                _logger.Error($"Preparation failed {ex}");
                await Rollback();
                _callback.SetFailureMessage(_progress.Version, "Preparation failed", ex.Message + "\n" + ex.StackTrace);
                return ExitCodes.Failed;
            }
        }

        /// <summary>
        /// Undoes completed steps newest first and empties the stack, so calling it again does
        /// nothing.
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
                var step = _doneSteps.Pop();
                _logger.Info($"Rollbacking step {step.GetType()}");
                _progress.SubText = "Rollbacking step: " + step.Description;
                // A failing undo is tracked and logged but does not stop the loop, so the
                // remaining steps are still undone.
                try
                {
                    await step.UndoAsync();
                }
                catch (Exception e)
                {
                    _analytics.TrackEventFailToInstall(new Exception("Undo step failed: " + e.Message, e));
                    _logger.Error($"Undo step failed {e}");
                }
            }
        }

        private async Task<int> DoPreparePackageAsync()
        {
            var manifest = _manifestBuilder.Build(_installerSettings);

            _progress.Version = manifest.DisplayVersion;

            // Patch packages only apply on top of one exact build. When the check is enabled, the
            // manifest's source version must equal the installed build number. A missing
            // installation makes the right-hand side null, so it does not match a non-null source
            // version.
            if (manifest.IsPatch && !_installerSettings.GlobalOverrides.DisableVersionCheck)
            {
                if (manifest.FromVersion != _existingInstallation?.BuildNumber)
                {
                    throw new Exception($"Mismatch patch version: this updater only upgrades from {manifest.FromVersion} to {manifest.Version}");
                }
            }

            // The manifest must be handed over before the unpack or patch call, which works from
            // it.
            _packagePreparation.UseManifest(manifest);

            await _packagePreparation.ExecuteUnpackOrPatchAsync();

            _logger.Info("Preparation succeeded");
            _callback.SetSuccessMessage(_progress.Version, "Preparation succeeded");

            return ExitCodes.Success;
        }
    }
}
