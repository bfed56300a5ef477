using System;
using System.Collections.Generic;
using Bugsnag;
using Docker.ApiServices.Analytics;
using Docker.Core;
using Docker.Core.Logging;

namespace Docker.ApiServices.Crash
{
    /// <summary>
    /// Reports exceptions to the crash reporting service, redacted, and only while tracking is on.
    /// Exceptions marked NoBugsnagException are never reported.
    /// </summary>
    public class BugSnag : IBugSnag
    {
        private const string ApiKey = "BUGSNAG_API_KEY_PLACEHOLDER";

        private readonly TrackingSettings _tracking;
        private readonly ISettingsLoader _settingsLoader;
        private readonly Client _client;

        public BugSnag(TrackingSettings tracking, ISettingsLoader settingsLoader, IVersion version, IChannel channel)
        {
            _tracking = tracking;
            _settingsLoader = settingsLoader;
            var configuration = new Configuration(ApiKey)
            {
                AppVersion = version.Informational,
                ReleaseStage = channel.Name,
                AutoNotify = false,
                AutoCaptureSessions = false,
            };
            _client = new Client(configuration, new RedactedPayloadDelivery(ThreadQueueDelivery.Instance, new LogEditor(version)),
                new Breadcrumbs(configuration), new SessionTracker(configuration));
        }

        public void Notify(Exception exception)
        {
            if (exception is NoBugsnagException || !_tracking.ShouldTrack(_settingsLoader.Get().AnalyticsEnabled))
            {
                return;
            }
            _client.Notify(exception);
        }
    }

    public class ComputerSystemInfo
    {
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string Organization { get; set; }
    }

    /// <summary>
    /// Reports an error that the application met on its own: a crash event to analytics (sent even
    /// while tracking is off) and the exception to the crash reporting service.
    /// </summary>
    public class CrashAnalyticsSender
    {
        private readonly IAnalytics _analytics;
        private readonly IBugSnag _bugSnag;

        public CrashAnalyticsSender(IAnalytics analytics, IBugSnag bugSnag)
        {
            _analytics = analytics;
            _bugSnag = bugSnag;
        }

        public void SendAutomaticErrorAnalytics(Exception exception)
        {
            _analytics.Track(AnalyticEvents.EventCrash, new Dictionary<string, object>
            {
                { "type", exception.GetType().FullName },
                { "message", exception.Message },
            });
            _bugSnag.Notify(exception);
        }
    }
}
