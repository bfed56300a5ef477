/*
 * Runs the diagnose executable as a child process. Gather runs "gather", parses the ID and log
 * path out of its output, checks the log file and keeps the ID in _diagnosticID. Upload later runs
 * "upload -id" with that stored ID, so Gather has to succeed first. StopGather can run while
 * Gather is blocked: it clears _localGatherProcess and kills the process, and Gather reads the
 * cleared field as a user cancellation.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Docker.Core;

namespace Docker.ApiServices.Crash
{
  public class Diagnostics : IDiagnostics
  {
    private readonly ILogger _logger = new Logger(typeof(Diagnostics));
    private readonly IDiagnosticOutputParser _diagnosticOutputParser;
    /// <summary>
    /// Holds the running gather process. StopGather clears it to signal cancellation, and Gather
    /// clears it once the output has been parsed.
    /// </summary>
    private Process _localGatherProcess;
    /// <summary>
    /// Holds the ID from the last successful Gather, and Upload passes it on the command line.
    /// </summary>
    private string _diagnosticID = "";

    public Diagnostics(IDiagnosticOutputParser diagnosticOutputParser)
    {
      _diagnosticOutputParser = diagnosticOutputParser;
    }

    public void Upload(CancellationTokenSource cts)
    {
      var tempDirPath = Path.GetTempPath();
      // For example "C:\Temp\" becomes "C:\Temp". A trailing backslash right before the closing
      // quote would be parsed as an escaped quote under Windows argument rules.
      tempDirPath = tempDirPath.TrimEnd(Path.DirectorySeparatorChar);

      var call = $"-path \"{tempDirPath}\" upload -id " + _diagnosticID;

      var startInfo = new ProcessStartInfo()
      {
        FileName = Paths.DockerDiagnoseExe,
        Arguments = call,
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardOutput = true,
      };

      try
      {
        _logger.Info("Uploading diagnostics " + _diagnosticID);
        var process = Process.Start(startInfo);

        // Cancelling the token kills the upload process. The empty catch covers a process that has
        // already exited.
        cts.Token.Register(() =>
        {
          try
          {
            process.Kill();
          }
          catch
          {
            // Process already exited
          }
        });

        // Standard output is read to the end before WaitForExit so a full redirected pipe cannot
        // block the child. On failure this text becomes the exception message.
        var error = process.StandardOutput.ReadToEnd();
        process.WaitForExit();

        // A non-zero exit caused by a cancellation kill is not raised as an error.
        if (!cts.Token.IsCancellationRequested && process.ExitCode != 0)
        {
          throw new Exception(error);
        }

        _logger.Info("Uploaded succesfully diagnostics " + _diagnosticID);
      }
      catch (Exception ex)
      {
        _logger.Warning($"Failed to upload diagnostics: {ex}");
        // The warning is logged and the exception is rethrown, so the caller still sees the
        // failure.
        throw;
      }
    }

    public string Gather()
    {
      _diagnosticID = GatherDiagnosticsAsUser();
      return _diagnosticID;
    }

    private string GatherDiagnosticsAsUser()
    {
      _logger.Warning($"Starting to gather diagnostics as User : '{Paths.DockerDiagnoseExe}' gather.");

      var call = $"gather";

      var startInfo = new ProcessStartInfo()
      {
        FileName = Paths.DockerDiagnoseExe,
        Arguments = call,
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardOutput = true,
      };

      var process = Process.Start(startInfo);
      _localGatherProcess = process;

      var output = process.StandardOutput.ReadToEnd();
      process.WaitForExit();

      // A null field here means StopGather ran during the gather, so a killed process is reported
      // as a cancellation and not as an exit-code failure.
      if (_localGatherProcess == null)
      {
        throw new DockerException("User cancelled diagnostics.");
      }

      if (process.ExitCode != 0)
      {
        var failed = $"Failed to run '{startInfo.FileName}' gather.";
        _logger.Error($"{failed}");
        throw new DockerException($"{failed}");
      }

      var (diagnosticId, pathToLogFile) = _diagnosticOutputParser.GetDiagnosticsIdAndPath(output);

      // Cleared after parsing so that a later StopGather finds no process to kill.
      _localGatherProcess = null;

      if (!File.Exists(pathToLogFile))
      {
        _logger.Error($"No diagnostic output available at {pathToLogFile} after running : '{Paths.DockerDiagnoseExe}' gather.");
        throw new DockerException($"No diagnostic output at {pathToLogFile}");
      }

      // A log file under 10 bytes is treated as empty.
      if (new FileInfo(pathToLogFile).Length < 10)
      {
        _logger.Error($"Empty diagnostic file {pathToLogFile} after running : '{Paths.DockerDiagnoseExe}' gather.");
        throw new DockerException($"Empty diagnostic file {pathToLogFile}");
      }

      return diagnosticId;
    }

    public void StopGather()
    {
      _logger.Info("Diagnostics cancelled by user");

      var process = _localGatherProcess;
      // Cancelling when no gather is running, or after it has finished, only logs a message.
      if (process != null && !process.HasExited)
      {
        _localGatherProcess = null;
        try
        {
          // The process can still exit between the HasExited check and Kill, and the
          // InvalidOperationException that follows is ignored.
          process.Kill();
        }
        catch (InvalidOperationException)
        {
          //ignore
        }
      }
    }
  }
}
