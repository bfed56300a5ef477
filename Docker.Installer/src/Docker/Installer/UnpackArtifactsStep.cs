/*
 * Fills the base path with a package's files, then extracts an optional VM archive into the same
 * folder. DoAsync picks the route by what PackagePath is: a directory is moved or copied file by
 * file, and anything else is opened as an archive. Each route reports progress as a percentage
 * through Progress, which the wizard shows. UndoAsync removes the whole base path, and
 * UninstallWorkflow calls it after setting BasePath to the existing installation's folder.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Docker.Core.Logging;
using Docker.Core.UpdateDownloader;
using Docker.Installer.Analytics;
using SharpCompress.Archives;

namespace Docker.Installer
{
    /// <summary>
    /// Puts the package's files into the base path: an archive is extracted, and an already
    /// prepared folder is moved or copied. The VM package, when given, is extracted there too.
    /// Undo deletes the base path.
    /// </summary>
    internal class UnpackArtifactsStep : IStep
    {
        /// <summary>
        /// Only decides the main text shown while unpacking.
        /// </summary>
        private readonly bool _isPatch;
        private readonly bool _isMachineInstall;
        private readonly bool _movePreparedPackage;

        public UnpackArtifactsStep(WizardProgress progress, IAnalytics analytics, bool isPatch, bool isMachineInstall, bool movePreparedPackage)
        {
            Progress = progress;
            Analytics = analytics;
            _isPatch = isPatch;
            _isMachineInstall = isMachineInstall;
            // Honoured only for a per-user install; see CopyPreparedPackage.
            _movePreparedPackage = movePreparedPackage;
        }

        public string PackagePath { get; set; }
        public string VMPackagePath { get; set; }
        public WizardProgress Progress { get; }

        public ILogger Log { get; set; }
        public IAnalytics Analytics { get; set; }
        public string Description => "Unpacking files";
        public bool IsOptional => false;
        public bool Enabled { get; set; } = true;
        public string BasePath { get; set; }
        public WindowsOSVersionPredicate OSCondition => null;
        public UninstallInfo Info { get; set; }

        public Task DoAsync(CancellationToken cancelToken)
        {
            // Runs off the caller's thread. A token already canceled stops the task before it
            // starts; after that, cancellation is checked once per file or entry.
            return Task.Run(() =>
            {
                Progress.MainText = _isPatch ? "Unpacking update..." : "Unpacking files...";
                // Created first so that both routes, and a VM archive alone, have a target folder.
                Directory.CreateDirectory(BasePath);
                if (Directory.Exists(PackagePath))
                {
                    CopyPreparedPackage(cancelToken);
                }
                else
                {
                    Extract(PackagePath, cancelToken);
                }
                if (!string.IsNullOrEmpty(VMPackagePath))
                {
                    // Shares BasePath with the main package, so an entry with the same relative
                    // path overwrites the earlier file.
                    Extract(VMPackagePath, cancelToken);
                }
                Progress.ProgressPercent = 100;
            }, cancelToken);
        }

        public Task UndoAsync()
        {
            // Deletes everything under BasePath, including files this step did not unpack.
            FileSystem.TryToDeleteDirectory(BasePath);
            return Task.CompletedTask;
        }

        /// <summary>
        /// A machine-wide install always copies, so that every file takes the permissions of the
        /// installation folder rather than those of a folder a user prepared.
        /// </summary>
        private void CopyPreparedPackage(CancellationToken cancelToken)
        {
            var progress = new System.Progress<double>(p => Progress.ProgressPercent = p);
            if (_movePreparedPackage && !_isMachineInstall)
            {
                Log?.Info($"Moving prepared package {PackagePath} to {BasePath}");
                FileSystem.MoveDirectoryContents(PackagePath, BasePath, Log, progress);
                return;
            }
            Log?.Info($"Copying prepared package {PackagePath} to {BasePath}");
            // Trailing separators are trimmed so that Substring(root.Length + 1) removes exactly
            // the root and one separator. For example, root C:\pkg and file C:\pkg\bin\a.dll give
            // bin\a.dll.
            var root = Path.GetFullPath(PackagePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var files = Directory.GetFiles(root, "*", SearchOption.AllDirectories);
            for (var i = 0; i < files.Length; i++)
            {
                cancelToken.ThrowIfCancellationRequested();
                var target = Path.Combine(BasePath, files[i].Substring(root.Length + 1));
                Progress.SubText = "Copying " + Path.GetFileName(target);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Overwrites files left in the base path by an earlier run.
                File.Copy(files[i], target, true);
                // Progress counts files, not bytes; the third of four files gives 75. With no
                // files the loop never runs, so no division by zero occurs.
                Progress.ProgressPercent = 100.0 * (i + 1) / files.Length;
            }
        }

        private void Extract(string archivePath, CancellationToken cancelToken)
        {
            Log?.Info($"Extracting {archivePath} to {BasePath}");
            using (var archive = ArchiveFactory.OpenArchive(archivePath))
            {
                // Directory entries are skipped because each file's folder is created on demand.
                var entries = archive.Entries.Where(e => !e.IsDirectory).ToList();
                long total = entries.Sum(e => e.Size), done = 0;
                foreach (var entry in entries)
                {
                    cancelToken.ThrowIfCancellationRequested();
                    // Backslashes become slashes and leading slashes are dropped so the key stays
                    // relative; a rooted second argument would make Path.Combine ignore BasePath.
                    var target = Path.Combine(BasePath, entry.Key.Replace('\\', '/').TrimStart('/'));
                    Progress.SubText = "Unpacking " + Path.GetFileName(target);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    using (var input = entry.OpenEntryStream())
                    using (var output = File.Create(target))
                    {
                        input.CopyTo(output);
                    }
                    done += entry.Size;
                    // Progress is weighted by bytes. An archive whose files are all empty would
                    // give 0/0, which is NaN, so it reports 100 instead.
                    Progress.ProgressPercent = total == 0 ? 100 : 100.0 * done / total;
                }
            }
        }
    }
}
