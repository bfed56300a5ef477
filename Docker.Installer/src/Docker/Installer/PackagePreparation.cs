/*
 * Puts package contents under the target base path, either by unpacking a full package or by
 * patching an existing installation. The caller must hand over the manifest through UseManifest
 * before ExecuteUnpackOrPatchAsync, which branches on Manifest.IsPatch. For a patch, the existing
 * installation is first copied to the base path when it lives elsewhere. The patch artifacts are
 * then unpacked into a temporary location, and PatchStep applies them onto the base path. Each
 * step that completes is pushed onto the stack shared with the caller. Cancellation propagates
 * unchanged, while other errors are wrapped with a message naming the stage that failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Docker.Core;
using Docker.Core.DiskUtils;
using Docker.Core.Logging;
using Docker.Installer.Analytics;
using Microsoft.Win32;

namespace Docker.Installer
{
    internal class PackagePreparation
    {
        private readonly WizardProgress _progress;
        private readonly IAnalytics _analytics;
        private readonly InstallerSettings _installerSettings;
        private readonly RegistryKey _registryKey;
        private readonly IWizardVisualStateCallback _callback;
        private readonly ILogger _logger;
        /// <summary>
        /// This stack is owned by the caller and receives a step only after that step's DoAsync
        /// returned without throwing.
        /// </summary>
        private readonly Stack<IStep> _doneSteps;
        private readonly string _packagePath;
        private readonly string _basePath;
        private readonly CancellationToken _cancelToken;
        private readonly ExistingInstallation _existingInstallation;

        // Set by the caller through UseManifest before unpacking or patching.
        private Manifest _manifest;

        public PackagePreparation(
            WizardProgress progress,
            IAnalytics analytics,
            InstallerSettings installerSettings,
            RegistryKey registryKey,
            IWizardVisualStateCallback callback,
            ILogger logger,
            Stack<IStep> doneSteps,
            string packagePath,
            string basePath,
            CancellationToken cancelToken,
            ExistingInstallation existingInstallation)
        {
            _progress = progress;
            _analytics = analytics;
            _installerSettings = installerSettings;
            _registryKey = registryKey;
            _callback = callback;
            _logger = logger;
            _doneSteps = doneSteps;
            _packagePath = packagePath;
            _basePath = basePath;
            _cancelToken = cancelToken;
            _existingInstallation = existingInstallation;
        }

        /// <summary>
        /// Provide the manifest before calling ExecuteUnpackOrPatchAsync.
        /// </summary>
        public void UseManifest(Manifest manifest)
        {
            _manifest = manifest;
        }

        /// <summary>
        /// The package is moved only for a prepared install that has not asked to keep it.
        /// MigrationWorkflow sets KeepPreparedPackage so that the package is still available for
        /// the per-user install or for a restore.
        /// </summary>
        private bool MovePreparedPackage =>
            _installerSettings.GlobalOverrides.PreparedInstall &&
            !_installerSettings.GlobalOverrides.KeepPreparedPackage;

        public async Task ExecuteUnpackOrPatchAsync()
        {
            if (_manifest == null)
            {
                throw new InvalidOperationException(
                    "Manifest must be set before executing unpack or patch. Call UseManifest first.");
            }
            UnpackArtifactsStep unpackArtifactsStep;
            // The patch branch needs an existing installation directory to patch. Each of the
            // three checks below throws before anything on disk is touched.
            if (_manifest.IsPatch)
            {
                if (_existingInstallation == null)
                {
                    throw new Exception("Patch requires an existing installation, but none was found.");
                }
                if (string.IsNullOrEmpty(_existingInstallation.BasePath))
                {
                    throw new Exception("Patch requires an existing installation base path, but it is not set.");
                }
                if (!Directory.Exists(_existingInstallation.BasePath))
                {
                    throw new Exception($"Patch requires an existing installation directory at {_existingInstallation.BasePath}, but it does not exist.");
                }
                // Paths that differ only in letter case count as the same location, so no copy is
                // made. The copy happens when a patch targets a new base path, for example when
                // the existing installation lives elsewhere.
                if (!string.Equals(_existingInstallation.BasePath, _basePath, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.Info($"Copying files from {_existingInstallation.BasePath} to {_basePath}");
                    _progress.MainText = "Copying existing installation...";
                    _progress.SubText = "Preparing for patch";
                    _callback.SetProgressState(_progress);
                    if (!Directory.Exists(_basePath))
                    {
                        Directory.CreateDirectory(_basePath);
                        _logger.Info($"Created target directory: {_basePath}");
                    }
                    await CopyDirectoryAsync(_existingInstallation.BasePath, _basePath);
                    _logger.Info($"Successfully copied files to {_basePath}");
                }
                // Patch artifacts are unpacked to a separate temporary location, not into the base
                // path, because PatchStep then reads them from there.
                var tempDir = Core.DiskUtils.DiskUtils.GetTempFileName();

                unpackArtifactsStep = new UnpackArtifactsStep(
                    _progress,
                    _analytics,
                    isPatch: true,
                    isMachineInstall: _registryKey == Registry.LocalMachine,
                    MovePreparedPackage)
                    { Analytics = _analytics, BasePath = tempDir, PackagePath = _packagePath, Log = new Logger("UnpackPatches") };

                _callback.SetProgressState(unpackArtifactsStep.Progress);
                try
                {
                    await unpackArtifactsStep.DoAsync(_cancelToken);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    throw new Exception($"Unpacking failed: {exception.Message}", exception);
                }

                _doneSteps.Push(unpackArtifactsStep);
                // This check stops between unpack and patch if cancellation came in meanwhile. The
                // unpack step has already been pushed by then.
                _cancelToken.ThrowIfCancellationRequested();

                // PatchStep reads the artifacts from the temporary directory and writes the
                // patched files into the base path.
                var patch = new PatchStep(_progress, tempDir)
                {
                    BasePath = _basePath,
                    Analytics = _analytics,
                    Log = new Logger("PatchStep")
                };

                _callback.SetProgressState(patch.Progress);

                try
                {
                    _logger.Info("Patching files");
                    await patch.DoAsync(_cancelToken);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (DeltaUpdateFailedException e)
                {
                    _analytics.TrackEventFailToPatchInstall(e);
                    _logger.Error($"Patching failed {e}");
                    throw;
                }
                catch (Exception e)
                {
                    throw new Exception($"Patching failed: {e.Message}", e);
                }

                _doneSteps.Push(patch);
            }
            else
            {
                // A full install unpacks straight into the base path. It also passes the VM
                // package path from the install settings, which the patch branch does not set.
                unpackArtifactsStep = new UnpackArtifactsStep(
                    _progress,
                    _analytics,
                    false,
                    isMachineInstall: _registryKey == Registry.LocalMachine,
                    MovePreparedPackage)
                {
                    Analytics = _analytics,
                    BasePath = _basePath,
                    PackagePath = _packagePath,
                    VMPackagePath = _installerSettings.InstallSettings.VMPackage,
                    Log = new Logger("DeployArtifacts")
                };

                _callback.SetProgressState(unpackArtifactsStep.Progress);

                try
                {
                    await unpackArtifactsStep.DoAsync(_cancelToken);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    throw new Exception($"Deploy failed: {exception.Message}", exception);
                }

                _doneSteps.Push(unpackArtifactsStep);
            }
        }

        /// <summary>
        /// Recursive copy: the files of each directory first, overwriting existing targets, then
        /// each subdirectory. Example: copying A with A\x.dll and A\sub\y.dll into B writes
        /// B\x.dll, then recurses to create B\sub\y.dll. Cancellation is checked before every file
        /// and every subdirectory.
        /// </summary>
        private async Task CopyDirectoryAsync(string sourceDir, string targetDir)
        {
            _cancelToken.ThrowIfCancellationRequested();
            Directory.CreateDirectory(targetDir);

            var files = Directory.GetFiles(sourceDir);
            foreach (var file in files)
            {
                _cancelToken.ThrowIfCancellationRequested();
                var fileName = Path.GetFileName(file);
                var targetPath = Path.Combine(targetDir, fileName);
                _progress.SubText = $"Copying file: {fileName}";
                try
                {
                    File.Copy(file, targetPath, true);
                }
                catch (Exception e)
                {
                    // The error is wrapped with both paths so the failing file can be identified
                    // in the "Copying" failure.
                    throw new Exception($"Failed to copy file {file} to {targetPath}: {e.Message}", e);
                }
            }

            var dirs = Directory.GetDirectories(sourceDir);
            foreach (var dir in dirs)
            {
                _cancelToken.ThrowIfCancellationRequested();
                var dirName = Path.GetFileName(dir);
                var targetSubDir = Path.Combine(targetDir, dirName);
                await CopyDirectoryAsync(dir, targetSubDir);
            }
        }
    }
}
