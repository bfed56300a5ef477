/*
 * Runs the WSL executable as a child process in two ways. The long-lived form streams its output
 * into caller-supplied streams until the process exits and returns the exit code. The short-lived
 * form buffers both outputs in memory and decodes them into strings, guessing between UTF-8 and
 * UTF-16. WslShortLivedCommandResult then lets callers check the exit code. On failure it either
 * throws a specific exception when WSL points to the kernel update, or logs stdout and stderr and
 * throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Docker.Core.Backend;
using Docker.Core.Di;

namespace Docker.Core
{
    [ImplementedBy(typeof(WslCommand))]
    public interface IWslCommand
    {
        Task<int> RunLongLivedAsync(string args, Stream outStream, Stream errStream);
        Task<WslShortLivedCommandResult> RunShortLivedAsync(string args);

        bool WslExeAvailable { get; }
    }

    public class WslCommand : IWslCommand
    {
        public async Task<int> RunLongLivedAsync(string args, Stream outStream, Stream errStream)
        {
            var psi = new ProcessStartInfo(Paths.WslExe, args)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                StandardErrorEncoding = Encoding.UTF8,
                StandardOutputEncoding = Encoding.UTF8,
            };

            var p = new Process
            {
                StartInfo = psi,
                EnableRaisingEvents = true,
            };

            // Completes with the exit code when the Exited event fires. EnableRaisingEvents above
            // is required for that event to be raised.
            var tcs = new TaskCompletionSource<int>();
            // Subscribed before Start so an early exit cannot be missed.
            p.Exited += (s, a) => tcs.SetResult(p.ExitCode);

            p.Start();

            // Both pipes are drained at the same time, so a full buffer on one cannot block the
            // child while the other is being read.
            var outTask = p.StandardOutput.BaseStream.CopyToAsync(outStream);
            var errTask = p.StandardError.BaseStream.CopyToAsync(errStream);

            var exitCode = await tcs.Task.ConfigureAwait(false);
            // Exit can be signalled before the copies finish, so both are awaited to make sure all
            // output reaches the caller's streams before returning.
            await outTask.ConfigureAwait(false);
            await errTask.ConfigureAwait(false);
            return exitCode;
        }

        public async Task<WslShortLivedCommandResult> RunShortLivedAsync(string args)
        {
            var psi = new ProcessStartInfo(Paths.WslExe, args)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            };

            using (var p = Process.Start(psi))
            using (var outStream = new MemoryStream())
            using (var errStream = new MemoryStream())
            {
                // Output is read to the end before WaitForExit. Waiting first could hang if the
                // child blocks on a full pipe buffer.
                var outTask = p.StandardOutput.BaseStream.CopyToAsync(outStream);
                var errTask = p.StandardError.BaseStream.CopyToAsync(errStream);
                await outTask;
                await errTask;
                p.WaitForExit();
                byte[] stderr = errStream.ToArray();
                byte[] stdout = outStream.ToArray();
                return new WslShortLivedCommandResult
                {
                    ExitCode = p.ExitCode,
                    Stderr = DecodeUTF8OrUnicode(stderr),
                    Stdout = DecodeUTF8OrUnicode(stdout),
                };
            }
        }

        /// <summary>
        /// Chooses a decoding from the first two bytes. For example, "ab" in UTF-16LE is 61 00 62
        /// 00, so data[1] is zero and UTF-16 is used. The UTF-8 bytes 61 62 have no zero, so they
        /// decode as UTF-8.
        /// </summary>
        private string DecodeUTF8OrUnicode(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return String.Empty;
            }
            else if (data.Length == 1)
            {
                // best guess is UTF8
                return Encoding.UTF8.GetString(data);
            }
            else if (data[0] == 0 || data[1] == 0)
            {
                // guess unicode pattern for UTF-16
                return Encoding.Unicode.GetString(data);
            }
            else
            {
                // best guess is UTF8
                return Encoding.UTF8.GetString(data);
            }
        }

        public bool WslExeAvailable => File.Exists(Paths.WslExe);
    }

    public struct WslShortLivedCommandResult
    {
        public int ExitCode { get; set; }
        public string Stdout { get; set; }
        public string Stderr { get; set; }

        public void LogAndThrowIfUnexpectedExitCode(string prefix, ILogger log, int expectedExitCode = 0)
        {
            if (ExitCode == expectedExitCode)
            {
                return;
            }

            // This check comes before logging, so this case throws the specific exception without
            // writing a log entry.
            if (Stdout.Contains("https://aka.ms/wsl2kernel"))
            {
                throw new WslKernelUpdateNotInstalledException();
            }

            // For example, prefix "list: " with exit code 1 gives "list: exit code: 1", followed
            // by the stdout and stderr lines.
            var message = $"{prefix}exit code: {ExitCode}\n stdout: {Stdout}\n " +
                                $"stderr: {Stderr}";
            log.Error(message);
            throw new InvalidOperationException(message);
        }
    }
}
