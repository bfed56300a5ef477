/*
 * Decides whether a newer release exists. It first answers from the background download state,
 * then returns early for download checks and local builds, and otherwise fetches the appcast XML
 * and passes it to UpdateAsync. Any exception while fetching or checking is sent to analytics with
 * its message and inner stack chain, logged, and turned into an Update with Status.Error.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Docker.ApiServices.Analytics;
using Docker.Core;
using Docker.Core.Features;
using Docker.Core.UpdateDownloader;

namespace Docker.ApiServices.Update
{
    /// <summary>
    /// Options for one check; CheckForUpdatesAsync itself reads only CheckDownload and passes the
    /// whole struct on to UpdateAsync.
    /// </summary>
    public struct UpdateOptions
    {
        public bool BackgroundDownload { get; set; }
        public bool DisableVersionCheck { get; set; }
        public bool CheckDownload { get; set; }
        public bool? ForceUpdate { get; set; }
    }

    public partial class CheckForUpdates
    {
        private readonly IVersion _version;
        private readonly IChannel _channel;
        private readonly ISettingsLoader _settingsLoader;
        private readonly IAnalytics _analytics;
        private readonly ITrackingIdProvider _tracking;
        private readonly IFeatures _features;
        /// <summary>
        /// Each instance creates its own BackgroundTransfer, whose state decides the first branch
        /// of each check.
        /// </summary>
        private readonly BackgroundTransfer _backgroundTranfer;

        private readonly Logger _logger = new Logger(typeof(CheckForUpdates));

        public CheckForUpdates(IVersion version, IChannel channel, ISettingsLoader settingsLoader, IAnalytics analytics, ITrackingIdProvider tracking,
            IFeatures features)
        {
            _version = version;
            _channel = channel;
            _settingsLoader = settingsLoader;
            _analytics = analytics;
            _tracking = tracking;
            _features = features;
            _backgroundTranfer = new BackgroundTransfer();
        }

        public async Task<Update> CheckForUpdatesAsync(bool interactive, UpdateOptions opts, string url = null)
        {
            // An in-progress or finished download answers at once without contacting the server; a
            // failed download is cancelled and the check continues as a fresh one.
            switch (_backgroundTranfer.CurrentState)
            {
                case BackgroundTransferState.DownloadInProgress:
                    return new Update(Status.DownloadingInBackground);
                case BackgroundTransferState.DownloadComplete:
                    return new Update(Status.BackgroundDownloadComplete);
                case BackgroundTransferState.DownloadError:
                    _logger.Error("Download failed, resetting");
                    _backgroundTranfer.CancelCurrentJob();
                    break;
            }

            // Reaching here with CheckDownload set means no download is in progress or complete,
            // so the result is UpToDate.
            if (opts.CheckDownload)
            {
                return new Update(Status.UpToDate);
            }

            // Local builds skip the network unless the caller passes an explicit url.
            if (string.IsNullOrEmpty(url) && _version.IsLocalBuild())
            {
                return new Update(Status.UpToDate);
            }

            try
            {
                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("Docker-Desktop", _version.Informational));
                    var updateUrl = url ?? _channel.Url;
                    var settings = _settingsLoader.Get();

                    if (settings.UseNightlyBuildUpdates)
                    {
                        // Nightly updates swap the host prefix for the stage host; a url with any
                        // other prefix is left unchanged.
                        updateUrl = updateUrl.Replace("https://desktop.example", "https://desktop-stage.example");
                    }

                    // Waiting on Result raises failures as an AggregateException;
                    // GetExceptionProperties still gathers the inner stack traces.
                    var xml = client.GetStringAsync(updateUrl).Result;
                    return await UpdateAsync(xml, interactive, opts);
                }
            }
            catch (Exception ex)
            {
                await _analytics.TrackAsync(AnalyticEvents.EventFailToCheckForUpdate, GetExceptionProperties(ex));

                _logger.Error("Unable to find a new version: " + ex.Message);
                return new Update(Status.Error);
            }
        }

        private static IDictionary<string, object> GetExceptionProperties(Exception ex)
        {
            // Traces are joined outermost first, with a separator line before each inner one, for
            // example outer trace, "Inner exception stack trace:", inner trace; the error entry
            // holds only the outermost message.
            var sb = new StringBuilder();
            var e = ex;
            while (e != null)
            {
                if (sb.Length > 0)
                    sb.AppendLine("Inner exception stack trace:");
                sb.AppendLine(e.StackTrace);
                e = e.InnerException;
            }

            return new Dictionary<string, object>
            {
                { "error", ex.Message },
                { "stack", sb.ToString() }
            };
        }
    }
}
