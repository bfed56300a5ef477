/*
 * Reads the installer manifest from the package, either a bare JSON file or the "app.json" entry
 * inside an archive opened with SharpCompress, then parses it into Manifest and copies its display
 * version to the wizard progress. While the read runs on a thread-pool task, a second background
 * task polls a stopwatch and shows a one-time hint about antivirus scanning if extraction passes
 * the warning threshold. UndoAsync does nothing, because reading a manifest leaves nothing to roll
 * back.
 */
using Docker.Installer.Analytics;
using SharpCompress.Archives;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Docker.Installer
{
    internal class ExtractManifestStep : IStep
    {
        public bool Enabled { get; set; } = true;
        private readonly InstallerSettings _installerSettings;
        private readonly IManifestParser _manifestParser;

        public ExtractManifestStep(WizardProgress progress, InstallerSettings installerSettings, IManifestParser manifestParser)
        {
            Progress = progress;
            _installerSettings = installerSettings;
            _manifestParser = manifestParser;
        }

        public string PackagePath { get; set; }
        public Manifest Manifest { get; set; }
        public WizardProgress Progress { get; set; }
        public Core.Logging.ILogger Log { get; set; }
        public string Description { get; }
        public bool IsOptional => false;
        public string BasePath { get; set; }
        public UninstallInfo Info { get; set; }
        public IAnalytics Analytics { get; set; }

        private static readonly Task _done = Task.FromResult(true);

        /// <summary>
        /// Polled every 5000 ms, so the hint appears at the first poll past 30 s, about 30 to 35 s
        /// into extraction.
        /// </summary>
        private static readonly int _extractionWarningThresholdMs = 30000;
        public async Task DoAsync(CancellationToken cancelToken)
        {
            Progress.MainText = "Extracting manifest...";

            var extractionTimer = Stopwatch.StartNew();
            // This task is not awaited and runs until it posts the hint or the token is cancelled.
            // The stopwatch is stopped after parsing, which freezes its elapsed time, so a read
            // that finishes under the threshold never shows the hint.
            var showDelayMessageTask = Task.Run(async () =>
            {
                while (!cancelToken.IsCancellationRequested)
                {
                    await Task.Delay(5000, cancelToken);
                    if (extractionTimer.ElapsedMilliseconds > _extractionWarningThresholdMs)
                    {
                        extractionTimer.Stop();
                        // Progress is updated through the WPF dispatcher because this loop runs on
                        // a pool thread.
                        System.Windows.Application.Current.Dispatcher
                                .Invoke(() =>
                                {
                                    Progress.SubText = "Installation taking longer than usual?\r\nAntivirus software may be scanning files during the process.\r\nThis is a normal security step, but it can slow things down.";
                                });
                        break;
                    }
                }
            }, cancelToken);


            var manifestJson = await Task.Run(() =>
            {
                // The extension test is case-sensitive, so a ".JSON" file is opened as an archive.
                if (Path.GetExtension(PackagePath) == ".json")
                {
                    return File.ReadAllText(PackagePath);
                }

                // First throws if no entry has the exact key "app.json", so a manifest placed in a
                // subfolder of the archive is not found.
                using (var archive = ArchiveFactory.OpenArchive(PackagePath))
                    using (var reader =
                        new StreamReader(
                            archive.Entries.First(x => x.Key == "app.json")
                                .OpenEntryStream()))
                        return reader.ReadToEnd();
            }, cancelToken);
            // Passes false as the second argument, where ManifestLoader passes true for an
            // installed copy.
            Manifest = Manifest.FromJson(manifestJson, false, _installerSettings, _manifestParser);
            extractionTimer.Stop();
            Progress.Version = Manifest.DisplayVersion;
        }

        public Task UndoAsync()
        {
            return _done;
        }
        public Core.UpdateDownloader.WindowsOSVersionPredicate OSCondition => null;
    }
}
