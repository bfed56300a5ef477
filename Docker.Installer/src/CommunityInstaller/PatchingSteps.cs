/*
 * Applies a delta update by walking every file under the patch folder and mapping each one onto
 * the installation at BasePath. The target path is the file's path relative to the patch root with
 * its last extension removed, and that extension picks the action. ".add" moves the file in,
 * ".del" deletes the target, and ".cdiff" or ".bsdiff" runs courgette64.exe from BasePath to build
 * a patched copy that then replaces the target. Any exception while handling a file is wrapped in
 * DeltaUpdateFailedException, and undo does nothing. Log and BasePath must be assigned before
 * DoAsync runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CommunityInstaller
{
    internal class PatchStep : IStep
    {
        private readonly string _patchPath;

        public ILog Log { get; set; }

        public string Description { get; }
        public bool IsOptional { get; }

        /// <summary>
        /// Always reports true; assignments are ignored.
        /// </summary>
        public bool Enabled
        {
            get => true;
            set { }
        }

        public string BasePath { get; set; }

        public UninstallInfo Info { get; set; }

        public Analytics.IAnalytics Analytics { get; set; }

        public WizardProgress Progress { get; set; }

        public WindowsOSVersionPredicate OSCondition { get; }

        public PatchStep(WizardProgress progress, string patchPath)
        {
            this.Progress = progress;

            this._patchPath = patchPath;
        }

        public async Task DoAsync(CancellationToken cancelToken)
        {
            foreach (var file in Directory.EnumerateFiles(this._patchPath, "*.*", SearchOption.AllDirectories))
            {
                // The cancellation check sits outside the try, so cancellation surfaces as
                // OperationCanceledException instead of being wrapped as a failed delta update.
                cancelToken.ThrowIfCancellationRequested();

                // Matched by file name only, so an app.json in any subfolder is skipped too.
                if (Path.GetFileName(file) == "app.json")
                {
                    continue;
                }

                try
                {
                    // File path relative to the Docker installation (i.e. patches/resources/app.asar becomes resources/app.asar)
                    var pathWithinDocker = Path.ChangeExtension(
                        file.Replace(this._patchPath, "").TrimStart('\\'),
                        null);

                    this.Progress.SubText = $"Updating file: {pathWithinDocker}";

                    var resultingPath = Path.Combine(this.BasePath, pathWithinDocker);

                    switch (Path.GetExtension(file))
                    {
                        case ".add":
                            // The parent folder is created, then any existing target is deleted,
                            // because File.Move fails when the destination exists. The patch file
                            // itself is moved, so it leaves the patch folder.
                            Directory.CreateDirectory(Directory.GetParent(resultingPath).FullName);
                            File.Delete(resultingPath);
                            File.Move(file, resultingPath);
                            break;
                        case ".del":
                            File.Delete(resultingPath);
                            break;
                        case ".cdiff":
                            await this.PatchAsync("apply", file, resultingPath);
                            break;
                        case ".bsdiff":
                            await this.PatchAsync("applybsdiff", file, resultingPath);
                            break;

                        // Unknown extensions are only logged, and the loop moves on to the next
                        // file.
                        default:
                            this.Log.LogError($"Unknown file type: {file}");
                            break;
                    }
                }
                catch (Exception e)
                {
                    throw new DeltaUpdateFailedException(e);
                }
            }
        }

        private async Task PatchAsync(string flag, string patchFile, string targetFile)
        {
            // Example: target app.asar gets the temp file app.asar_, and the command becomes
            // -apply "app.asar" "<patch>" "app.asar_". The original is deleted and replaced only
            // after courgette exits with code 0; any other exit code throws and leaves the target
            // as it was.
            var tmpFile = targetFile + "_";
            var courgette = Path.Combine(this.BasePath, "courgette64.exe");
            var args = "-" + flag + " \"" + targetFile + "\" \"" + patchFile + "\" \"" + tmpFile +
                       "\"";
            this.Log.LogOut($"Running " + courgette + " " + args);
            var code = await this.ExecuteAsync(courgette, args);
            if (code != 0)
            {
                throw new Exception("File patching failed");
            }

            File.Delete(targetFile);
            File.Move(tmpFile, targetFile);
        }

        private async Task<int> ExecuteAsync(string fileName, string arguments)
        {
            var process = new Process()
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                },
                EnableRaisingEvents = true
            };
            // The task completes from the Exited event, which fires only because
            // EnableRaisingEvents is set. Standard output and error lines are logged as they
            // arrive, through the asynchronous reads started after Start.
            var tcs = new TaskCompletionSource<int>();
            process.Exited += (s, a) =>
            {
                tcs.SetResult(process.ExitCode);
            };
            process.OutputDataReceived += (s, ea) =>
            {
                this.Log.LogOut(ea.Data);
            };
            process.ErrorDataReceived += (s, ea) =>
            {
                this.Log.LogError(ea.Data);
            };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            var rc = await tcs.Task.ConfigureAwait(false);
            return rc;
        }

        /// <summary>
        /// A single completed task shared by every UndoAsync call.
        /// </summary>
        private static readonly Task _done = Task.FromResult(true);
        public Task UndoAsync()
        {
            return _done;
        }

    }

    /// <summary>
    /// Wraps whatever failed while applying a patch file, under a fixed message, with the cause
    /// kept as the inner exception.
    /// </summary>
    public class DeltaUpdateFailedException : Exception
    {
        public DeltaUpdateFailedException(Exception exception) : base("Failed to apply delta update", exception)
        {
        }
    }
}
