using System;
using System.Threading;
using System.Threading.Tasks;
using Docker.Core;
using Docker.Core.UpdateDownloader;

namespace Docker.ApiServices.Update
{
    /// <summary>
    /// Checks the feed, downloads an update in the background, and installs a finished download:
    /// the installer is started, then the application is shut down. Each outcome is reported to
    /// the UI.
    /// </summary>
    public class Updater : IUpdater, IUpdateChecker
    {
        private readonly CheckForUpdates _checkForUpdates;
        private readonly IUpdateStateNotifier _notifier;
        private readonly ISettingsLoader _settingsLoader;
        private readonly ICmd _cmd;

        public Updater(CheckForUpdates checkForUpdates, IUpdateStateNotifier notifier, ISettingsLoader settingsLoader, ICmd cmd)
        {
            _checkForUpdates = checkForUpdates;
            _notifier = notifier;
            _settingsLoader = settingsLoader;
            _cmd = cmd;
        }

        /// <summary>
        /// Takes whatever the given feed offers, even an older build.
        /// </summary>
        public async Task UpdateTo(string appcastUrl)
        {
            await CheckAsync(null, true, new UpdateOptions { BackgroundDownload = true, DisableVersionCheck = true }, appcastUrl).ConfigureAwait(false);
        }

        /// <summary>
        /// Background checks honour the CheckForUpdates setting; an interactive one always runs.
        /// </summary>
        public Task CheckForUpdates(Func<Task> startingUpdate, CheckForUpdateMode mode)
        {
            if (mode != CheckForUpdateMode.Interactive && !_settingsLoader.Get().CheckForUpdates)
            {
                return Task.CompletedTask;
            }
            switch (mode)
            {
                case CheckForUpdateMode.BackgroundInstallIfComplete:
                    return CheckAsync(startingUpdate, false, new UpdateOptions { CheckDownload = true });
                case CheckForUpdateMode.BackgroundDownloadOnly:
                    return CheckAsync(null, false, new UpdateOptions { BackgroundDownload = true });
                default:
                    return CheckAsync(startingUpdate, true, new UpdateOptions { BackgroundDownload = true });
            }
        }

        private async Task CheckAsync(Func<Task> startingUpdate, bool interactive, UpdateOptions opts, string url = null)
        {
            var update = await _checkForUpdates.CheckForUpdatesAsync(interactive, opts, url).ConfigureAwait(false);
            _notifier.SendUpdateStateNotification(update.Status, update.Version, update.Build, update.Highlights);
            if (update.Status == Status.BackgroundDownloadComplete && startingUpdate != null)
            {
                var (installer, _) = new BackgroundTransfer().Complete();
                _cmd.RunWindowed(installer, "install");
                await startingUpdate().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// For runs that never update themselves (unattended, or managed by an administrator).
    /// </summary>
    public class NopUpdateChecker : IUpdateChecker
    {
        public Task CheckForUpdates(Func<Task> startingUpdate, CheckForUpdateMode mode)
        {
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Checks in the background every six hours, and installs a finished download.
    /// </summary>
    public class UpdateCheckTimer : IUpdateCheckTimer
    {
        private static readonly TimeSpan Period = TimeSpan.FromHours(6);

        private readonly IUpdateChecker _updateChecker;
        private readonly ILogger _logger = new Logger(typeof(UpdateCheckTimer));
        private Timer _timer;

        public UpdateCheckTimer(IUpdateChecker updateChecker)
        {
            _updateChecker = updateChecker;
        }

        public void Start(Func<Task> shutdownAsync)
        {
            _timer = new Timer(async _ =>
            {
                try
                {
                    await _updateChecker.CheckForUpdates(shutdownAsync, CheckForUpdateMode.BackgroundDownloadOnly).ConfigureAwait(false);
                    await _updateChecker.CheckForUpdates(shutdownAsync, CheckForUpdateMode.BackgroundInstallIfComplete).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    _logger.Error("Background update check failed: " + e.Message);
                }
            }, null, TimeSpan.FromMinutes(1), Period);
        }
    }

    /// <summary>
    /// The update steps the command line asks for, answered with an UpdateStatus.
    /// </summary>
    public class CliInstaller : ICliInstaller
    {
        private readonly CheckForUpdates _checkForUpdates;
        private readonly ICmd _cmd;

        public CliInstaller(CheckForUpdates checkForUpdates, ICmd cmd)
        {
            _checkForUpdates = checkForUpdates;
            _cmd = cmd;
        }

        public Task<UpdateStatus> CheckForUpdatesInteractive() => RunAsync(true, new UpdateOptions { BackgroundDownload = true });

        public Task<UpdateStatus> BackgroundUpdate() => RunAsync(false, new UpdateOptions { BackgroundDownload = true });

        public Task UpdateTo(string appcastUrl) => RunAsync(true, new UpdateOptions { BackgroundDownload = true, DisableVersionCheck = true }, appcastUrl);

        public Task StartPreDownloadedUpdate()
        {
            var (installer, _) = new BackgroundTransfer().Complete();
            _cmd.RunWindowed(installer, "install");
            return Task.CompletedTask;
        }

        private async Task<UpdateStatus> RunAsync(bool interactive, UpdateOptions opts, string url = null)
        {
            var update = await _checkForUpdates.CheckForUpdatesAsync(interactive, opts, url).ConfigureAwait(false);
            // A new update is downloading now; every other status has the same value in both enums.
            return update.Status == Status.UpdateAvailable ? UpdateStatus.DownloadingInBackground : (UpdateStatus)(int)update.Status;
        }
    }
}
