/*
 * Collects a diagnostics bundle and uploads it. The backend client is asked first; if that throws,
 * the diagnose executable is run locally with "gather", and its standard output is parsed into an
 * id and a file path. The id is stored in a field that a later UploadDiagnostics call passes to an
 * "upload" run of the same executable, so gathering must come before uploading.
 * StopGatherDiagnostics cancels both routes by asking the backend to stop and by killing the local
 * gather process, clearing the shared process field that the gather method checks afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Docker.Core;
using Docker.Core.Backend;
using Docker.Core.Di;

namespace Docker.ApiServices.Crash
{
    [ImplementedBy(typeof(CrashReport))]
    public interface ICrashReport
    {
        string GatherDiagnostics();

        void StopGatherDiagnostics();

        void UploadDiagnostics(CancellationTokenSource cts);
    }

    public class CrashReport : ICrashReport
    {
        private readonly IBackendClient _backend;
        private readonly Logger _logger;
        private readonly IDiagnosticOutputParser _diagnosticOutputParser;
        /// <summary>
        /// Overwritten by every GatherDiagnostics call and read by UploadDiagnostics as the -id
        /// value; empty until a gather has run.
        /// </summary>
        private string _diagnosticID = "";
        /// <summary>
        /// Set by the Exited handler and reset in the finally block, so each upload starts waiting
        /// afresh.
        /// </summary>
        private bool _hasExited;
        /// <summary>
        /// Non-null only while a local gather is running; StopGatherDiagnostics sets it to null to
        /// signal cancellation.
        /// </summary>
        private Process _localGatherProcess;

        public CrashReport(IBackendClient backend, IDiagnosticOutputParser diagnosticOutputParser)
        {
            _logger = new Logger(GetType());
            _backend = backend;
            _diagnosticOutputParser = diagnosticOutputParser;
        }

        /// <summary>
        ///     Triggers the sending of the diagnostics to Docker's backend.
        /// </summary>
        /// <param name="cts"></param>
        public void UploadDiagnostics(CancellationTokenSource cts)
        {
            // The trailing separator is trimmed so the path does not end in a backslash before the
            // closing quote. Quotes are stripped from the id so it cannot end its quoted argument.
            var processArguments = $"-path \"{Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar)}\" upload -id \"{_diagnosticID?.Replace("\"", "")}\"";
            var psi = new ProcessStartInfo
            {
                FileName = Paths.DockerDiagnoseExe,
                Arguments = processArguments,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            try
            {
                _logger.Info($"Uploading diagnostics {_diagnosticID}");
                var process = Process.Start(psi);
                // Exited is raised only when this is true, and the wait loop below depends on that
                // event.
                process.EnableRaisingEvents = true;
                process.Exited += ProcessIsStopped;

                // Polls every 500 ms. After Kill, the process exits, the handler sets the flag,
                // and the loop ends.
                while (!_hasExited)
                {
                    if (cts.IsCancellationRequested)
                    {
                        process.Kill();
                        _logger.Info("User cancelled upload");
                    }

                    Thread.Sleep(500);
                }

                _logger.Info($"Uploaded succesfully diagnostics {_diagnosticID}");
            }
            catch (Exception e)
            {
                _logger.Warning($"Unable upload diagnostics: ({e.Message})");
            }
            finally
            {
                _hasExited = false;
            }
        }

        private void ProcessIsStopped(object sender, EventArgs e)
        {
            _hasExited = true;
        }

        /// <summary>
        ///     Starts the process that will collect the diagnostic. Will attempt to do so as SYSTEM if possible.
        ///     If not, falls back on running it as the currently logged on user.
        /// </summary>
        public string GatherDiagnostics()
        {
            try
            {
                // Any exception from the backend route falls back to running the gather as the
                // current user.
                _diagnosticID = _backend.GatherDiagnostics();
            }
            catch (Exception e)
            {
                _logger.Warning($"Unable to gather diagnostics in Windows Service : ({e.Message})");
                _diagnosticID = GatherDiagnosticsAsUser();
            }

            return _diagnosticID;
        }

        /// <summary>
        ///     This is executed in the identity of the logged in user. The process needs access to the Docker for Windows main
        ///     executable,
        ///     which is not use-accessible in GatherDiagnostics.
        /// </summary>
        /// <returns></returns>
        private string GatherDiagnosticsAsUser()
        {
            _logger.Warning($"Starting to gather diagnostics as User : '{Paths.DockerDiagnoseExe}' gather.");
            var processArguments = "gather";
            var psi = new ProcessStartInfo
            {
                FileName = Paths.DockerDiagnoseExe,
                Arguments = processArguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };

            var process = Process.Start(psi);
            _localGatherProcess = process;
            // Reads all output before WaitForExit so a full output pipe cannot stall the child.
            var result = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            // Can be null se we check
            if (_localGatherProcess == null)
                throw new DockerException("User cancelled diagnostics.");

            // Any non-zero exit code counts as failure.
            if (process.ExitCode != 0)
            {
                var message = $"Failed to run '{psi.FileName}' gather.";
                _logger.Error(message);
                throw new DockerException(message);
            }

            // The parser turns stdout into the diagnostic id and the path of the produced file.
            var (id, path) = _diagnosticOutputParser.GetDiagnosticsIdAndPath(result);
            _localGatherProcess = null;

            if (!File.Exists(path))
            {
                _logger.Error($"No diagnostic output available at {path} after running : '{Paths.DockerDiagnoseExe}' gather.");
                throw new DockerException($"No diagnostic output at {path}");
            }

            // Files shorter than 10 bytes are treated as empty.
            if (new FileInfo(path).Length < 10)
            {
                _logger.Error($"Empty diagnostic file {path} after running : '{Paths.DockerDiagnoseExe}' gather.");
                throw new DockerException($"Empty diagnostic file {path}");
            }

            return id;
        }

        public void StopGatherDiagnostics()
        {
            _logger.Info("Diagnostics cancelled by user");
            // Runs on a task, so this method does not wait for the backend to stop.
            Task.Run(
                () => { _backend.StopGatherDiagnostics(); });
            // Copied to a local so the null check and Kill act on the same instance even if the
            // field changes.
            var process = _localGatherProcess;
            if (null != process && !process.HasExited)
            {
                // Cleared before killing. When WaitForExit returns in GatherDiagnosticsAsUser, it
                // sees null and throws the cancellation exception.
                _localGatherProcess = null;
                try
                {
                    // InvalidOperationException is swallowed, for example when the process exits
                    // between the HasExited check and Kill.
                    process.Kill();
                }
                catch (InvalidOperationException)
                {
                }
            }
        }
    }
}
