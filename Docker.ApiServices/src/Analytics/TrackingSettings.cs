/*
 * Holds the tracking id, which is read or created once at construction from Paths.TrackId, and
 * decides whether tracking is on. A public-preview channel forces tracking on regardless of the
 * user's choice.
 */
using Docker.Core;

namespace Docker.ApiServices.Analytics
{
    public class TrackingSettings : ITrackingIdProvider
    {
        private readonly IChannel _channel;
        public string Id { get; }
        private readonly ILogger _logger = new Logger(typeof(TrackingSettings));

        public TrackingSettings(IChannel channel, ITrackingIdCreator trackingIdCreator)
        {
            _channel = channel;
            Id = trackingIdCreator.ReadOrCreateIdFile(Paths.TrackId);
        }

        public bool ShouldTrack(bool isTracking)
        {
            return _channel.IsPublicPreview || isTracking;
        }

        public bool LogShouldTrack(bool newStatus)
        {
            var shouldTrack = ShouldTrack(newStatus);
            // Logs the computed outcome rather than the requested one, so a preview channel logs
            // enabled even when false was passed.
            _logger.Info($"Crash report and usage statistics are {(shouldTrack ? "enabled" : "disabled")}");
            return shouldTrack;
        }
    }
}
