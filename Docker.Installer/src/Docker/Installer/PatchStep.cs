/*
 * Applies a delta update by walking every file under a patch directory and mirroring it onto the
 * installation under BasePath. The action is chosen by each patch file's last extension: .add
 * moves a new file in, .del deletes the target, and .cdiff or .bsdiff runs courgette64.exe from
 * the installation to rebuild the target into a side file that then replaces it. DoAsync drives
 * the walk, PatchAsync builds the tool command and swaps the files, and ExecuteAsync runs the tool
 * while keeping a capped copy of its output for the error message. Log, BasePath and Analytics are
 * used without checks, so they must be set before DoAsync runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Docker.Core.Logging;
using Docker.Core.UpdateDownloader;
using Docker.Installer.Analytics;

namespace Docker.Installer
{
    internal class PatchStep : IStep
    {
        private readonly string _patchPath;
        private static readonly Task _done = Task.FromResult(true);
        /// <summary>
        /// Limit, in characters, for each of the captured stdout and stderr copies; lines sent to
        /// the log are not capped.
        /// </summary>
        private const int MaxCapturedOutput = 4 * 1024;

        public PatchStep(WizardProgress progress, string patchPath)
        {
            Progress = progress;
            _patchPath = patchPath;
        }

        public WizardProgress Progress { get; set; }
        public ILogger Log { get; set; }
        public string Description => null;
        public bool IsOptional => false;
        /// <summary>
        /// The setter discards its value, so this step always reports itself as enabled.
        /// </summary>
        public bool Enabled { get => true; set { } }
        public string BasePath { get; set; }
        public UninstallInfo Info { get; set; }
        public IAnalytics Analytics { get; set; }
        public WindowsOSVersionPredicate OSCondition => null;

        /// <summary>
        /// Files are handled one by one in enumeration order, and each file's change is final
        /// before the next starts; any failure stops the walk and leaves the earlier files already
        /// changed.
        /// </summary>
        public async Task DoAsync(CancellationToken cancelToken)
        { 
            foreach (var patchFile in Directory.EnumerateFiles(_patchPath, "*.*", SearchOption.AllDirectories))
            {
                // This check sits outside the try, so cancellation surfaces as
                // OperationCanceledException instead of being wrapped in
                // DeltaUpdateFailedException.
                cancelToken.ThrowIfCancellationRequested();

                try
                {
                    // Strips the patch root and the last extension to get the relative target,
                    // e.g. patch root C:\p and file C:\p\resources\a.dll.cdiff give
                    // resources\a.dll, patched at BasePath\resources\a.dll.
                    var fileName = Path.ChangeExtension(patchFile.Replace(_patchPath, "").TrimStart('\\'), null);
                    Progress.SubText = "Updating file: " + fileName;

                    var targetFile = Path.Combine(BasePath, fileName);
                    switch (Path.GetExtension(patchFile))
                    {
                        case ".add":
                            // The parent folder is created because an added file may live in a
                            // folder the installation lacks. Any existing target is deleted first
                            // because File.Move throws when the destination already exists.
                            Directory.CreateDirectory(Directory.GetParent(targetFile).FullName);
                            await FileSystem.DeleteFileAsync(Analytics, targetFile, BasePath);
                            await FileSystem.RetryWithDelayAsync(() =>
                            {
                                File.Move(patchFile, targetFile);
                                return Task.CompletedTask;
                            });
                            // Turning access rule protection off lets the moved file inherit
                            // permissions from its new folder instead of keeping only the rules it
                            // carried from the patch directory.
                            var accessControl = File.GetAccessControl(targetFile);
                            accessControl.SetAccessRuleProtection(false, false);
                            File.SetAccessControl(targetFile, accessControl);
                            break;
                        case ".del":
                            await FileSystem.DeleteFileAsync(Analytics, targetFile, BasePath);
                            break;
                        case ".cdiff":
                            await PatchAsync("apply", patchFile, targetFile);
                            break;
                        case ".bsdiff":
                            await PatchAsync("applybsdiff", patchFile, targetFile);
                            break;
                        // An unrecognised extension is only logged, and the walk moves on to the
                        // next file.
                        default:
                            Log.Error("Unknown file type: " + patchFile);
                            break;
                    }
                }
                catch (Exception ex) // to avoid leaving the installation in mixed state
                {
                    throw new DeltaUpdateFailedException(ex);
                }
            }
        }

        public Task UndoAsync()
        {
            // no undo for patch applications, done as best effort rollback since this is always executed last
            return _done;
        }

        /// <summary>
        /// Runs the tool against the current target and writes the rebuilt file beside it; the
        /// original is replaced only after a zero exit code, so a failed run leaves it untouched.
        /// </summary>
        private async Task PatchAsync(string flag, string patchFile, string targetFile)
        {
            var tmpFile = targetFile + "_";
            var exe = Path.Combine(BasePath, "courgette64.exe");
            // For example, flag apply gives: -apply -nologfile "C:\inst\a.dll" "C:\p\a.dll.cdiff"
            // "C:\inst\a.dll_".
            var args = "-" + flag + " -nologfile \"" + targetFile + "\" \"" + patchFile + "\" \"" + tmpFile + "\"";

            Log.Info("Running " + exe + " " + args);
            var (exitCode, output) = await ExecuteAsync(exe, args);
            if (exitCode != 0)
            {
                // The captured output is appended to the message only when the tool printed
                // something.
                var suffix = output.Length > 0 ? ": " + output : "";
                throw new Exception($"File patching {targetFile} failed with exit code {exitCode}{suffix}");
            }

            await FileSystem.DeleteFileAsync(Analytics, targetFile, BasePath);
            await FileSystem.RetryWithDelayAsync(() =>
            {
                File.Move(tmpFile, targetFile);
                return Task.CompletedTask;
            });
        }

        /// <summary>
        /// Runs the process with both streams read asynchronously. Each line is logged, stdout as
        /// info and stderr as error, and also added to its own capped builder. The method returns
        /// the exit code with stdout followed by stderr.
        /// </summary>
        private async Task<(int exitCode, string output)> ExecuteAsync(string fileName, string arguments)
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                }
            };

            // Keep a capped copy of both streams for the failure message.
            var stdout = new StringBuilder();
            var stderr = new StringBuilder();
            // Each handler receives a null line at the end of its stream.
            var stdoutDone = new TaskCompletionSource<bool>();
            var stderrDone = new TaskCompletionSource<bool>();
            // A null Data value marks the end of the stream; it completes the matching signal and
            // is not recorded.
            process.OutputDataReceived += (_, ea) =>
            {
                if (ea.Data == null)
                {
                    stdoutDone.TrySetResult(true);
                    return;
                }

                Log.Info(ea.Data);
                AppendCapped(stdout, ea.Data);
            };
            process.ErrorDataReceived += (_, ea) =>
            {
                if (ea.Data == null)
                {
                    stderrDone.TrySetResult(true);
                    return;
                }

                Log.Error(ea.Data);
                AppendCapped(stderr, ea.Data);
            };

            try
            {
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // WaitForExit is a blocking call and might take a lot of time.
                await Task.Run(() => process.WaitForExit()).ConfigureAwait(false);
                // Process exit alone does not mean the async readers have delivered every line.
                // Waiting for both end-of-stream signals ensures both builders are complete before
                // they are read.
                await Task.WhenAll(stdoutDone.Task, stderrDone.Task).ConfigureAwait(false);

                return (process.ExitCode, (stdout.ToString() + stderr.ToString()).Trim());
            }
            finally
            {
                // Cleanup runs on success and on failure. Each call is guarded because it can
                // throw, for example when the process never started; Kill only matters when an
                // exception left the process running.
                try { process.CancelOutputRead(); } catch { /* ignore */ }
                try { process.CancelErrorRead(); } catch { /* ignore */ }
                try
                {
                    if (!process.HasExited)
                    {
                        process.Kill();
                    }
                }
                catch { /* ignore */ }

                process.Dispose();
            }
        }

        /// <summary>
        /// Appends whole lines until the cap is reached, then truncates. For example, with 4000
        /// characters stored and a 200-character line, the room is 96, so 96 characters plus a line
        /// break are added. The length is now over 4096, so every later line is dropped.
        /// </summary>
        private static void AppendCapped(StringBuilder builder, string line)
        {
            var room = MaxCapturedOutput - builder.Length;
            if (room <= 0)
            {
                return;
            }
            builder.AppendLine(line.Length > room ? line.Substring(0, room) : line);
        }
    }
}
