/*
 * Copies an install package to OutputPath from one of three kinds of source, reporting progress to
 * the wizard and to the log. DoAsync chooses the source by the prefix of InputPath. An http or
 * https URL is streamed from the server. A "res:" path is read through Resource. Anything else is
 * treated as a file path and copied only when it is not a directory. While a download runs, a
 * background task logs progress once a second until the shared mustLogProgress flag is cleared.
 * UndoAsync deletes OutputPath, so it expects that path to be unchanged since DoAsync ran.
 */
using Docker.Core.Logging;
using Docker.Core.Properties;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Docker.Installer
{
    class DownloadStep : IStep
    {
        /// <summary>
        /// A finished task shared by every UndoAsync call, since the deletion there completes
        /// synchronously.
        /// </summary>
        private static readonly Task _done = Task.FromResult(true);

        public WizardProgress Progress { get; set; }
        public string InputPath { get; set; }
        public string OutputPath { get; set; }
        public string Version { get; set; }
        public ILogger Log { get; set; }
        /// <summary>
        /// Reads as true whatever is assigned, so this step cannot be switched off, which matches
        /// IsOptional being false.
        /// </summary>
        public bool Enabled
        {
            get => true;
            set { }
        }
        public bool IsOptional => false;

        public string BasePath { get; set; }
        public UninstallInfo Info { get; set; }

        public Analytics.IAnalytics Analytics { get; set; }

        public string Description { get; set; }

        public async Task DoAsync(CancellationToken cancelToken)
        {
            Progress.MainText = "Initializing...";
            Progress.SubText = "Verifying package";

            if (InputPath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || InputPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                /* Download with user agent */
                using (var cli = new HttpClient())
                {
                    // Sends a User-Agent of the form "Docker-Desktop/<Version>".
                    cli.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("Docker-Desktop", Version));
                    bool mustLogProgress = true;
                    // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                    // to disk instead of buffered in memory, and Content-Length is known before
                    // copying starts; EnsureSuccessStatusCode throws on any non-success status.
                    var response = await cli.GetAsync(InputPath, HttpCompletionOption.ResponseHeadersRead, cancelToken);
                    response.EnsureSuccessStatusCode();

                    var streamSize = response.Content.Headers.ContentLength;
                    using (Stream stream = await response.Content.ReadAsStreamAsync())
                    using (FileStream fs = File.Create(OutputPath))
                    {
                        // Without Content-Length no percentage exists, so the bar is indeterminate
                        // and the logger reports only the bytes written so far, taken from
                        // fs.Length.
                        if (!streamSize.HasValue)
                        {
                            Progress.IsIndeterminate = true;
                            // report progress without percents
                            var logTask = Task.Factory.StartNew(() =>
                            {
                                // Any exception inside the logging loop is swallowed so it cannot
                                // fault the task or stop the copy.
                                try
                                {
                                    while (mustLogProgress)
                                    {
                                        LogProgress(0, fs.Length, 0);
                                        System.Threading.Thread.Sleep(1000);
                                    }
                                }
                                catch
                                { }
                            });
                            // This copy runs until the server closes the stream; the counted loop
                            // below is used only when the length is known.
                            await stream.CopyToAsync(fs);
                        }
                        else
                        {
                            long totalReceived = 0;

                            Progress.IsIndeterminate = false;
                            Progress.ProgressPercent = 0;

                            // The logger reads ProgressPercent and totalReceived each second while
                            // the loop below updates them.
                            Task logTask = Task.Factory.StartNew(() =>
                            {
                                try
                                {
                                    while (mustLogProgress)
                                    {
                                        LogProgress(Progress.ProgressPercent, totalReceived, streamSize.Value);
                                        System.Threading.Thread.Sleep(1000);
                                    }
                                }
                                catch
                                { }
                            });

                            byte[] buffer = new byte[4096];
                            while (totalReceived < streamSize.Value)
                            {
                                cancelToken.ThrowIfCancellationRequested();

                                // The read length is capped at the bytes still expected, so no
                                // more than Content-Length bytes are ever taken even if the server
                                // sends extra. A read of 0 before that point means the stream
                                // ended early, so the download fails.
                                var read = await stream.ReadAsync(buffer, 0, (int)Math.Min(4096, streamSize.Value - totalReceived), cancelToken).ConfigureAwait(false);
                                if (read == 0)
                                {
                                    mustLogProgress = false;
                                    throw new IOException($"Download ended after {totalReceived} of {streamSize.Value} bytes");
                                }
                                await fs.WriteAsync(buffer, 0, read, cancelToken).ConfigureAwait(false);

                                totalReceived += read;
                                // For example, 2048 of 8192 bytes received gives 25.
                                Progress.ProgressPercent = ((double)totalReceived / streamSize.Value) * 100;
                            }
                        }
                        // Flushes the buffered bytes before the file is closed and success is
                        // logged.
                        await fs.FlushAsync();
                    }
                    // Clearing the flag lets the logging loop exit on its next check, within about
                    // one second.
                    mustLogProgress = false;
                    Log.Info("Download completed successfully");
                }
            }
            else if (InputPath.StartsWith("res:") == true)
            {
                // Strips the four-character "res:" prefix, so "res:pkg" yields "pkg".
                string resPath = InputPath.Substring(4);

                Resource res = new Resource(resPath, "#10");

                using (FileStream fs = File.Create(OutputPath))
                {
                    Progress.IsIndeterminate = true;

                    await res.CopyToAsync(fs);
                    await fs.FlushAsync();
                }
            }
            else
            {
                // Throws when the path does not exist, which fails the step.
                FileAttributes attributes = File.GetAttributes(InputPath);

                // When InputPath is a directory, nothing is copied and the step still completes.
                if (attributes.HasFlag(FileAttributes.Directory) == false)
                {
                    using (FileStream input = File.OpenRead(InputPath))
                    using (FileStream fs = File.Create(OutputPath))
                    {
                        Progress.IsIndeterminate = true;
                        await input.CopyToAsync(fs);
                        await fs.FlushAsync();
                    }
                }
            }
        }

        public Task UndoAsync()
        {
            try
            {
                // Failures such as a locked file are only logged, so undo still completes.
                File.Delete(OutputPath);
            }
            catch (Exception ex)
            {
                Log.Info("Failed to delete package: " + ex.Message);
            }
            return _done;
        }

        public Core.UpdateDownloader.WindowsOSVersionPredicate OSCondition { get; }

        /// <summary>
        /// The unknown-length path passes a totalSize of 0, so only the byte count is logged, e.g.
        /// "Progress: 1048576".
        /// </summary>
        private void LogProgress(double progressPercent, long totalReceived, long totalSize)
        {
            if (totalSize > 0)
            {
                Log.Info($"Progress: {totalReceived}/{totalSize} ({progressPercent} %)");
            }
            else
            {
                Log.Info($"Progress: {totalReceived}");
            }
        }
    }
}
