/*
 * Starts child processes in three ways: hidden with their text output captured, hidden with raw
 * output copied to caller streams, or through the shell, optionally elevated. Every synchronous
 * overload funnels into one private Run. That Run builds a hidden start info, applies the caller's
 * ProcessOptions last, feeds optional stdin and waits with an optional timeout. Output lines
 * arrive on event threads and are appended under a lock on the combined buffer. The result is read
 * under that same lock, so the three captured strings agree with each other.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Docker.Core
{
    /// <summary>
    /// Runs programs without a window. A timeout in milliseconds of zero or less means no limit; a
    /// program still running when the timeout ends is killed and a TimeoutException is thrown.
    /// </summary>
    public class Cmd : ICmd
    {
        private readonly ILogger _logger = new Logger(typeof(Cmd));

        public class ProcessExecutionInfo
        {
            /// <summary>
            /// The child's exit code, read only after it has exited.
            /// </summary>
            public int ExitCode { get; set; }
            public string StandardOutput { get; set; }
            public string ErrorOutput { get; set; }
            /// <summary>
            /// Stdout and stderr lines interleaved in the order their events arrived.
            /// </summary>
            public string CombinedOutput { get; set; }
        }

        /// <summary>
        /// Only the exit code, because RunAsync writes the output straight into the caller's
        /// streams.
        /// </summary>
        public class AsyncProcessExecutionInfo
        {
            public int ExitCode { get; set; }
        }

        /// <summary>
        /// Changes applied to the start info before the program starts (environment, working folder).
        /// </summary>
        public class ProcessOptions
        {
            public ProcessOptions(Action<ProcessStartInfo> configure)
            {
                Configure = configure;
            }

            /// <summary>
            /// Runs after the default settings are made, so it can override any of them,
            /// redirection included.
            /// </summary>
            public Action<ProcessStartInfo> Configure { get; }
        }

        /// <summary>
        /// No stdin and no time limit; output is still captured but dropped, and only the exit code
        /// is returned.
        /// </summary>
        public int Run(string exe, string args)
        {
            return Run(exe, args, null, 0, null).ExitCode;
        }

        public ProcessExecutionInfo Run(string exe, string args, int timeout)
        {
            return Run(exe, args, null, timeout, null);
        }

        public ProcessExecutionInfo Run(string exe, string args, string stdin)
        {
            return Run(exe, args, stdin, 0, null);
        }

        public ProcessExecutionInfo Run(string exe, string args, string stdin, int timeout)
        {
            return Run(exe, args, stdin, timeout, null);
        }

        public ProcessExecutionInfo Run(string exe, string args, int timeout, ProcessOptions options)
        {
            return Run(exe, args, null, timeout, options);
        }

        private ProcessExecutionInfo Run(string exe, string args, string stdin, int timeout, ProcessOptions options)
        {
            // The defaults come first and options are applied after them, so a caller's Configure
            // wins over every default.
            var startInfo = HiddenStartInfo(exe, args);
            // Stdin is redirected only when there is text to write.
            startInfo.RedirectStandardInput = stdin != null;
            options?.Configure(startInfo);
            _logger.Debug($"Running {exe} {args}");

            var stdout = new StringBuilder();
            var stderr = new StringBuilder();
            var combined = new StringBuilder();
            using (var process = new Process { StartInfo = startInfo })
            {
                // These handlers can run on pool threads at the same time as each other, which is
                // why Append locks.
                process.OutputDataReceived += (s, e) => Append(e.Data, stdout, combined);
                process.ErrorDataReceived += (s, e) => Append(e.Data, stderr, combined);
                process.Start();
                // The asynchronous readers start only after Start and drain both pipes, so a child
                // that writes a lot does not block on a full pipe.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                if (stdin != null)
                {
                    process.StandardInput.Write(stdin);
                    // Closing stdin signals end of input; a child that reads to the end would
                    // otherwise wait forever.
                    process.StandardInput.Close();
                }

                // A timeout of 0 or less becomes -1, an unlimited wait; 5000 waits five seconds.
                if (!process.WaitForExit(timeout > 0 ? timeout : -1))
                {
                    try
                    {
                        // Kill throws InvalidOperationException when the process has already
                        // exited, which is ignored so the timeout is still reported.
                        process.Kill();
                    }
                    catch (InvalidOperationException)
                    {
                        // it ended meanwhile
                    }
                    throw new TimeoutException($"{exe} {args} did not end within {timeout} ms");
                }
                // The parameterless wait returns once the redirected output is read to its end.
                process.WaitForExit();

                // This is the lock Append uses, so the buffers are read only after any handler
                // that is still running has finished.
                lock (combined)
                {
                    return new ProcessExecutionInfo
                    {
                        ExitCode = process.ExitCode,
                        StandardOutput = stdout.ToString(),
                        ErrorOutput = stderr.ToString(),
                        CombinedOutput = combined.ToString()
                    };
                }
            }
        }

        /// <summary>
        /// Copies the raw bytes of both streams without decoding them. It completes only when both
        /// copies and the Exited event have finished. The caller's streams are not closed here.
        /// </summary>
        public async Task<AsyncProcessExecutionInfo> RunAsync(string exe, string args, Stream stdout, Stream stderr)
        {
            var startInfo = HiddenStartInfo(exe, args);
            // EnableRaisingEvents is required for the Exited event to fire at all.
            using (var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true })
            {
                var exited = new TaskCompletionSource<bool>();
                // TrySetResult ignores a repeated signal instead of throwing.
                process.Exited += (s, e) => exited.TrySetResult(true);
                process.Start();
                var outTask = process.StandardOutput.BaseStream.CopyToAsync(stdout);
                var errTask = process.StandardError.BaseStream.CopyToAsync(stderr);
                await Task.WhenAll(outTask, errTask, exited.Task).ConfigureAwait(false);
                // Makes sure the process has fully exited before ExitCode is read.
                process.WaitForExit();
                return new AsyncProcessExecutionInfo { ExitCode = process.ExitCode };
            }
        }

        public void RunWindowed(string exe, string args)
        {
            // Starts through the shell and returns at once, without waiting or reading output.
            Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = true });
        }

        public int AskForElevated(string exe, string args)
        {
            // The "runas" verb asks the user for elevation; turning the prompt down makes
            // Process.Start throw instead of returning an exit code.
            using (var process = Process.Start(new ProcessStartInfo(exe, args)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private static ProcessStartInfo HiddenStartInfo(string exe, string args)
        {
            // Shell execute must be off for redirection and CreateNoWindow to apply; output is
            // decoded as UTF-8.
            return new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
        }

        private static void Append(string line, StringBuilder own, StringBuilder combined)
        {
            // A null line marks the end of a stream and is not stored.
            if (line == null) return;
            // One lock covers both appends, so each line lands in its own buffer and in the
            // combined buffer as a single step.
            lock (combined)
            {
                own.AppendLine(line);
                combined.AppendLine(line);
            }
        }
    }
}
