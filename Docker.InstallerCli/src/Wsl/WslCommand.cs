/*
 * Runs the WSL executable as a child process in two modes. RunLongLivedAsync streams stdout and
 * stderr into streams the caller supplies. It completes with the exit code once the process has
 * exited and both copies have drained. RunShortLivedAsync buffers both outputs in memory, can feed
 * stdin and can enforce a timeout. It then decodes the captured bytes with DecodeUTF8OrUnicode,
 * which guesses between UTF-8 and UTF-16 from null bytes.
 */
using Docker.Core;
using System.Diagnostics;
using System.Text;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Docker.InstallerCli.Wsl
{
    public class WslCommand: IWslCommand
    {
        public async Task<int> RunLongLivedAsync(string args, Stream outStream, Stream errStream)
        {
            ProcessStartInfo start = new ProcessStartInfo
            {
                FileName = Paths.WslExe,
                Arguments = args,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                StandardErrorEncoding = Encoding.UTF8,
                StandardOutputEncoding = Encoding.UTF8,
            };
            Process p = new Process
            {
                StartInfo = start,
                EnableRaisingEvents = true
            };
            var processExitedTCS = new TaskCompletionSource<int>();
            // The handler is subscribed before Start, so a process that exits at once still
            // completes the task; EnableRaisingEvents above is what makes Exited fire at all.
            p.Exited += (s, a) => processExitedTCS.SetResult(p.ExitCode);
            p.Start();
            Task outTask = p.StandardOutput.BaseStream.CopyToAsync(outStream);
            Task errTask = p.StandardError.BaseStream.CopyToAsync(errStream);
            int exitCode = await processExitedTCS.Task.ConfigureAwait(false);

            // Exited can fire before the pipes are drained, so both copy tasks are awaited
            // afterwards to make sure all output reached the caller's streams.
            await outTask.ConfigureAwait(false);
            await errTask.ConfigureAwait(false);

            return exitCode;
        }
        public async Task<WslShortLivedCommandResult> RunShortLivedAsync(string args, Stream stdin = null, TimeSpan? timeout = null )
        {
            ProcessStartInfo start = new ProcessStartInfo
            {
                FileName = Paths.WslExe,
                Arguments = args,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                // don't use UTF-8 for WSL output redirection until this issue is fixed in a WSL release:
                // https://github.com/microsoft/WSL/issues/8828
            };

            // Stdin is redirected only when the caller supplies input; otherwise it is left
            // unredirected.
            if (stdin != null)
            {
                start.RedirectStandardInput = true;
            }

            using (Process p = Process.Start(start))
            {
                var outStream = new MemoryStream();
                var errStream = new MemoryStream();

                // Output copying starts before stdin is written, so the child cannot stall on a
                // full stdout or stderr pipe while it is still being fed input.
                Task outTask = p.StandardOutput.BaseStream.CopyToAsync(outStream);
                Task errTask = p.StandardError.BaseStream.CopyToAsync(errStream);

                if (stdin != null)
                {
                    await stdin.CopyToAsync(p.StandardInput.BaseStream);
                    // Closing stdin signals end of input, so a child that reads until EOF can
                    // finish.
                    p.StandardInput.Close();
                }

                // A null timeout maps to -1, which waits indefinitely; a timeout of 2.5 seconds
                // becomes 2500 milliseconds.
                bool exited = p.WaitForExit(timeout is null ? -1 : (int)timeout.Value.TotalMilliseconds);
                if (!exited)
                {
                    try
                    {
                        p.Kill();
                    }
                    catch (InvalidOperationException)
                    {
                        // ignore if process already ended
                    }
                    // Wait for the killed process to finish exiting so that ExitCode can be read.
                    p.WaitForExit();
                    // On timeout the result carries only the killed process's exit code; Stdout
                    // and Stderr keep their default values.
                    return new WslShortLivedCommandResult
                    {
                       ExitCode = p.ExitCode
                    };
                }

                // Both copies must finish before the buffers are read, or trailing output could be
                // missing.
                await Task.WhenAll(outTask, errTask);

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
        /// Only checks that a file exists at the configured path; it does not run it.
        /// </summary>
        public bool ExeAvailable => File.Exists(Paths.WslExe);

        // to workaround WSL not respecting UTF-8 charset on output redirects, we
        // check if the content is UTF-8 or UTF-16 using null bytes. This is extremely
        // naive, but should be enough for the current use cases
        // https://github.com/microsoft/WSL/issues/8828
        private string DecodeUTF8OrUnicode(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return string.Empty;
            }
            // data with only one byte can't be UTF-16
            if (data.Length == 1)
            {
                return Encoding.UTF8.GetString(data);
            }
            // A null in either of the first two bytes is taken as UTF-16 little-endian text. For
            // example, "A" is encoded as 0x41 0x00, so its second byte is null. UTF-8 text with no
            // nulls there is decoded as UTF-8.
            if (data[0] == 0 || data[1] == 0)
            {
                return Encoding.Unicode.GetString(data);
            }
            return Encoding.UTF8.GetString(data);
        }
    }
}
