/*
 * Runs a helper executable from BasePath whose standard output lists paths, then looks up which
 * apps and services lock those paths and either kills them, asks the user, or gives up. DoAsync
 * collects the paths and hands them to KillLockingProcessesAsync. That method loops until nothing
 * locks the paths or the run is cancelled, asking PromptForAction what to do on each pass.
 * PromptForAction picks between the unattended answer, a new WPF application on an STA thread, and
 * a modal dialog in the running application. FromJson builds the step from a JSON entry, but
 * BasePath, Log and Analytics must be set before DoAsync runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Docker.Core.Logging;
using Docker.Core.UpdateDownloader;
using Docker.Installer.Analytics;
using Newtonsoft.Json.Linq;

namespace Docker.Installer
{
    public class KillLockingProcessesAction : IStep
    {
        public string Executable { get; set; }
        public string Arguments { get; set; }
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// Set only by FromJson. When true, no dialog is shown and locking processes are killed, up
        /// to a limit of passes.
        /// </summary>
        public bool Unattended { get; private set; }
        public ILogger Log { get; set; }
        public bool IsOptional { get; set; }
        public string BasePath { get; set; }
        public UninstallInfo Info { get; set; }
        public IAnalytics Analytics { get; set; }
        public string Description { get; set; }
        public WindowsOSVersionPredicate OSCondition { get; private set; }

        public async Task DoAsync(CancellationToken cancelToken)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(BasePath, Executable),
                Arguments = Arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = BasePath,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };

            // Start the process and capture its output (list of paths)
            var process = Process.Start(startInfo);
            var output = new MemoryStream();
            // Standard output and standard error are drained on separate tasks before WaitForExit.
            // That way neither pipe can fill up and stall the child while the other one is being
            // read.
            var task = Task.Run(() => process.StandardOutput.BaseStream.CopyTo(output));
            //propagate error messages raised by the process
            var taskErr = Task.Run(() =>
                process.StandardError.BaseStream.CopyTo(Console.OpenStandardError()));
            await task;
            await taskErr;
            process.WaitForExit();

            // A nonzero exit throws before any path is used, so a failed scan kills nothing.
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException($"Process {Executable} exited with code {process.ExitCode}");
            }

            output.Position = 0;
            var reader = new StreamReader(output);
            var paths = new List<string>();
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // Blank lines are skipped. Every other line is kept as written and is only
                // normalized later, for the BasePath comparison.
                if (!string.IsNullOrEmpty(line))
                {
                    paths.Add(line);
                }
            }
            await KillLockingProcessesAsync(paths);
        }

        public Task UndoAsync()
        {
            return Task.CompletedTask;
        }

        private async Task KillLockingProcessesAsync(List<string> paths)
        {
            var sentProcessLockEvent = false;
            var tries = 0;
            while (true)
            {
                var remainingPaths = new List<string>();
                foreach (var path in paths)
                {
                    // Only an entry equal to BasePath after full-path normalization can be
                    // dropped, and only when its content can be deleted. Every other path goes
                    // through the lock check on each pass.
                    if (Path.GetFullPath(path) == Path.GetFullPath(BasePath) && await FileSystem.CanDeleteFolderContentAsync(path))
                    {
                        continue;
                    }

                    remainingPaths.Add(path);
                }

                if (remainingPaths.Count == 0)
                {
                    // No folders left to process
                    break;
                }

                // using var disposes the manager at the end of each pass, so every pass queries
                // the locks afresh for the paths that remain.
                using var rm = new ResourceManager();
                rm.AddOwnedFileSystemEntries(remainingPaths);
                var lockingApplications = rm.GetLockingAppsAndServices();
                if (lockingApplications.Count == 0)
                {
                    break;
                }

                var processNames = lockingApplications.Select(app => app.ToString());
                // The analytics event is sent only once, with the names found on the first pass
                // that saw locks.
                if (!sentProcessLockEvent)
                {
                    sentProcessLockEvent = true;
                    Analytics.TrackEventProcessLock(processNames);
                }

                PromptForActionResult result;
                // Only unattended runs give up. tries counts completed passes, so four kill
                // attempts happen and the fifth pass that still finds locks throws. Attended runs
                // keep looping until the user cancels or nothing is locked.
                if (Unattended && tries > 3)
                {
                    var processes = string.Join(", ", processNames);
                    throw new OperationCanceledException($"Killing processes aborted with remaining {processes}");
                }

                result = PromptForAction(lockingApplications);

                switch (result)
                {
                    case PromptForActionResult.Kill:
                        {
                            var processes = string.Join(", ", processNames);
                            Log.Info($"Killing apps and services: {processes}");
                            rm.ShutdownLockingAppsAndServices();
                        }
                        break;
                    case PromptForActionResult.Cancel:
                        throw new OperationCanceledException("Installation canceled");
                    // Refresh ends up here, so the next pass checks the locks again without
                    // killing anything.
                    default:
                        break;
                }
                tries++;
            }
        }

        private PromptForActionResult PromptForAction(List<ResourceManager.RMProcessInfo> processes)
        {
            if (Unattended)
            {
                return PromptForActionResult.Kill;
            }

            var app = Application.Current;
            if (app == null)
            {
                // With no current WPF Application, a calling thread that is already STA runs the
                // dialog application itself.
                if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
                {
                    return RunDialogApplication(processes);
                }

                // Any other thread blocks on Join while a new STA thread runs the dialog, because
                // WPF windows need an STA thread.
                var result = PromptForActionResult.Cancel;
                var thread = new Thread(() =>
                {
                    result = RunDialogApplication(processes);
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                thread.Join();
                return result;
            }

            // With an application already running, the dialog is shown modally, and its Result is
            // read after it closes.
            var dlgShowdown = new LockingProcessesDialog(processes);
            dlgShowdown.ShowDialog();
            return dlgShowdown.Result;
        }

        private static PromptForActionResult RunDialogApplication(List<ResourceManager.RMProcessInfo> processes)
        {
            LockingProcessesDialog setupWindow = new LockingProcessesDialog(processes);
            Application application = new Application();
            application.Run(setupWindow);
            return setupWindow.Result;
        }

        public enum PromptForActionResult
        {
            Kill,
            Refresh,
            Cancel
        }

        /// <summary>
        /// A missing optional reads as false and a missing description as an empty string. exe,
        /// args and osCondition come through as null when absent.
        /// </summary>
        public static KillLockingProcessesAction FromJson(JToken jobj, bool unattended)
        {
            return new KillLockingProcessesAction
            {
                Executable = jobj.Value<string>("exe"),
                Arguments = jobj.Value<string>("args"),
                Description = jobj.Value<string>("description") ?? "",
                IsOptional = jobj.Value<bool>("optional"),
                OSCondition = WindowsOSVersionPredicate.ParseOrNull(jobj.Value<string>("osCondition")),
                Unattended = unattended,
            };
        }
    }
}
