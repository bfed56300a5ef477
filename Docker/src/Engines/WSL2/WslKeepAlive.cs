/*
 * Runs the keepalive executable inside a distro as a child process and blocks until that process
 * exits. Its stdout and stderr are copied into the logger. Cancelling the token kills the process,
 * and an exit without cancellation is logged as a warning.
 */
using Docker.Core;
using System.Diagnostics;
using System.Threading;

namespace Docker.Engines.WSL2
{
    public class WslKeepAlive : IWslKeepAlive
    {
        private readonly ILogger _logger = new Logger(typeof(WslKeepAlive));

        public void StartAndWaitForExit(string distroName, CancellationToken cancellationToken)
        {
            // If the token is already cancelled, no process is started at all.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            var psInfo = new ProcessStartInfo()
            {
                FileName = Paths.WslExe,
                Arguments = $"-d {distroName} -e /wsl-keepalive",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };

            using (var p = Process.Start(psInfo))
            {
                _logger.Info($"wsl keep-alive started");
                var lStream = _logger.AsStream();
                var stdOutputTask = p.StandardOutput.BaseStream.CopyToAsync(lStream);
                var stdErrTask = p.StandardError.BaseStream.CopyToAsync(lStream);

                // The kill callback stays registered only inside this block, so a cancellation
                // after the process exits does not call Kill on it.
                using (cancellationToken.Register(() => { p.Kill(); }))
                {
                    // Both copies finish once the process closes its streams, and only then does
                    // WaitForExit collect the exit.
                    stdOutputTask.GetAwaiter().GetResult();
                    stdErrTask.GetAwaiter().GetResult();
                    p.WaitForExit();
                    _logger.Info($"wsl keep-alive stopped");

                    // Without cancellation, the exit was not requested and is reported as
                    // unexpected.
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        _logger.Warning($"stopped unexpectedly");
                    }
                }
            }
        }
    }
}
