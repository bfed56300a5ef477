/*
 * Sends the current update state to the backend API server over a named pipe, remembering the last
 * target version, build and highlights between calls. Each call merges non-empty arguments into
 * that memory, clears it for UpToDate, adds UpdateAvailableTime from settings and posts the result
 * as JSON to /update/proxy.
 */
using System;
using System.Net.Http;
using Docker.ApiServices.Notifications;
using Docker.Core;
using Docker.Core.IPC;
using Docker.Core.Logging;
using HttpOverStream.Logging;
using HttpOverStream.NamedPipe;

namespace Docker.ApiServices.Update
{
    [Core.Di.ImplementedBy(typeof(UpdateStateNotifier))]
    public interface IUpdateStateNotifier
    {
        /// <summary>
        /// Calls through this interface may omit the three strings, which default to null; direct
        /// calls on the class must pass them.
        /// </summary>
        void SendUpdateStateNotification(Status updateStatus, string targetVersion = null, string targetBuild = null, string highlights = null);
    }

    public class UpdateStateNotifier : IUpdateStateNotifier
    {
        private readonly INotificationsQueue _notifier;
        private readonly ISettingsLoader _settingsLoader;
        private string _targetVersion;
        private string _targetBuild;
        private string _highlights;
        private readonly HttpClient _client;
        private readonly Logger _logger = new Logger(typeof(UpdateStateNotifier));

        public UpdateStateNotifier(INotificationsQueue notifier, ISettingsLoader settingsLoader)
        {
            _notifier = notifier;
            _settingsLoader = settingsLoader;
            // One client per instance, reused for each post, with a ten-second limit on connecting
            // to the pipe.
            _client = new NamedPipeHttpClientBuilder("dockerBackendApiServer")
                .WithLogger(new LoggerAdapter(_logger))
                .WithDelegatingHandler(new Client("UpdateStateNotifier", "BackendAPI"))
                .WithNamedPipeConnectionTimeout(TimeSpan.FromSeconds(10))
                .Build();
        }

        public void SendUpdateStateNotification(Status updateStatus, string targetVersion, string targetBuild, string highlights)
        {
            // Null or empty arguments keep earlier values, so UpdateAvailable with version and
            // build, followed by DownloadingInBackground with none, still reports that version and
            // build.
            if (!string.IsNullOrEmpty(targetVersion))
            {
                _targetVersion = targetVersion;
            }

            if (!string.IsNullOrEmpty(targetBuild))
            {
                _targetBuild = targetBuild;
            }

            if (!string.IsNullOrEmpty(highlights))
            {
                _highlights = highlights;
            }

            // This runs after the merge, so values passed together with UpToDate are dropped as
            // well.
            if (updateStatus == Status.UpToDate)
            {
                _targetVersion = null;
                _targetBuild = null;
                _highlights = null;
            }

            var settings = _settingsLoader.Get();
            var updateState = UpdateStateNotification.Map(settings.UpdateAvailableTime, updateStatus, _targetVersion, _targetBuild, _highlights);
            // The post is not awaited; the method returns before the request completes, and its
            // outcome is not checked here.
            _client.PostAsJsonAsync("/update/proxy", updateState);
        }
    }
}
