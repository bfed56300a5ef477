/*
 * Builds analytics messages and posts them as JSON to the analytics service's HTTP API, choosing
 * the endpoint and its matching token on each send. Track and Identify return at once: Track
 * starts TrackAsync without awaiting it, and Identify runs on a worker thread. Both catch every
 * exception and log it as a warning. Each message carries a context built from the app version and
 * a per-instance session id, plus the tracking id as userId. The tracking check reloads the
 * settings on every call, so a change to the analytics setting applies from the next event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Docker.Core;
using Newtonsoft.Json;

namespace Docker.ApiServices.Analytics
{
    /// <summary>
    /// Sends track and identify calls to the analytics service. Nothing is sent while tracking is
    /// off, except the bypass events; RedirectOn8084 sends to a collector on this machine instead.
    /// </summary>
    public class SegmentApi : IAnalytics
    {
        private const string SegmentProductionUrl = "https://api.segment.io";
        private const string SegmentLocalUrl = "http://127.0.0.1:8084";
        private const string SegmentPublicToken = "SEGMENT_PRODUCTION_TOKEN_PLACEHOLDER";
        private const string SegmentDevelopmentToken = "SEGMENT_DEVELOPMENT_TOKEN_PLACEHOLDER";
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        private readonly TrackingSettings _tracking;
        private readonly ISettingsLoader _settingsLoader;
        private readonly IVersion _version;
        private readonly IDockerAnalytics _dockerAnalytics;
        /// <summary>
        /// Generated once per instance, so every message from this object shares one session id.
        /// </summary>
        private readonly string _sessionId = Guid.NewGuid().ToString();
        private readonly ILogger _logger = new Logger(typeof(SegmentApi));

        public SegmentApi(TrackingSettings tracking, ISettingsLoader settingsLoader, IVersion version, IDockerAnalytics dockerAnalytics)
        {
            _tracking = tracking;
            _settingsLoader = settingsLoader;
            _version = version;
            _dockerAnalytics = dockerAnalytics;
        }

        public bool RedirectOn8084 { get; set; }

        /// <summary>
        /// Local builds use the collector on this machine even when RedirectOn8084 is false.
        /// </summary>
        private string Url => RedirectOn8084 || _version.IsLocalBuild() ? SegmentLocalUrl : SegmentProductionUrl;

        /// <summary>
        /// The settings are loaded each time this is read, not cached.
        /// </summary>
        private bool ShouldTrack => _tracking.ShouldTrack(_settingsLoader.Get().AnalyticsEnabled);

        public void Track(AnalyticEvents analyticEvent, IDictionary<string, object> additionalProperties = null)
        {
            // The task is not awaited; TrackAsync catches its own exceptions, so a failure shows
            // only in the log.
            TrackAsync(analyticEvent, additionalProperties);
        }

        public async Task TrackAsync(AnalyticEvents analyticEvent, IDictionary<string, object> additionalProperties = null)
        {
            try
            {
                // Bypass events go out even when tracking is off; any other event returns here
                // before a message is built.
                if (!ShouldTrack && !analyticEvent.IsBypass())
                {
                    return;
                }
                await SendAsync("/v1/track", TrackMessage(analyticEvent, additionalProperties)).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _logger.Warning($"Failed to track {analyticEvent.GetEventType()}: {e.Message}");
            }
        }

        /// <summary>
        /// The engine's traits are read in the background, then merged with the given ones.
        /// </summary>
        public void Identify(IDictionary<IdentityKey, object> additionalTraits = null)
        {
            Task.Run(async () =>
            {
                try
                {
                    // Identification has no bypass: with tracking off, nothing is read from the
                    // engine and nothing is sent.
                    if (!ShouldTrack)
                    {
                        return;
                    }
                    var traits = new Dictionary<IdentityKey, object>();
                    try
                    {
                        // A failure to read engine traits is logged only at info level, and the
                        // identify call still goes out with the given traits alone.
                        traits = await _dockerAnalytics.GetDockerInfoAsync().ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        _logger.Info($"No engine traits: {e.Message}");
                    }
                    // A given trait overwrites an engine trait with the same key.
                    foreach (var trait in additionalTraits ?? new Dictionary<IdentityKey, object>())
                    {
                        traits[trait.Key] = trait.Value;
                    }
                    await SendAsync("/v1/identify", IdentifyMessage(traits)).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    _logger.Warning($"Failed to identify: {e.Message}");
                }
            });
        }

        internal Dictionary<string, object> TrackMessage(AnalyticEvents analyticEvent, IDictionary<string, object> additionalProperties)
        {
            var context = Context();
            // The context entries are copied into the properties as well; an additional property
            // with the same key overrides only the copy, and the context object itself stays
            // unchanged.
            var properties = new Dictionary<string, object>(context);
            foreach (var property in additionalProperties ?? new Dictionary<string, object>())
            {
                properties[property.Key] = property.Value;
            }
            var message = Message("track", context);
            message["event"] = analyticEvent.GetEventType();
            message["properties"] = properties;
            return message;
        }

        internal Dictionary<string, object> IdentifyMessage(IDictionary<IdentityKey, object> traits)
        {
            var message = Message("identify", Context());
            // Enum keys become their names, because the JSON body needs string keys.
            message["traits"] = traits.ToDictionary(t => t.Key.ToString(), t => t.Value);
            return message;
        }

        private Dictionary<string, object> Message(string type, Dictionary<string, object> context)
        {
            // The messageId is new for every message, and the timestamp is UTC in the round-trip
            // "o" format.
            return new Dictionary<string, object>
            {
                { "messageId", Guid.NewGuid().ToString() },
                { "userId", _tracking.Id },
                { "type", type },
                { "context", context },
                { "timestamp", DateTime.UtcNow.ToString("o") },
            };
        }

        private Dictionary<string, object> Context()
        {
            // The build number is sent as a string while major, minor and patch keep their own
            // type; the version name is lowercased and is null when there is no informational
            // version.
            return new Dictionary<string, object>
            {
                { "app major version", _version.Major },
                { "app minor version", _version.Minor },
                { "app patch version", _version.Patch },
                { "app version name", _version.Informational?.ToLowerInvariant() },
                { "build number", _version.BuildNumber.ToString() },
                { "os", "windows" },
                { "sessionId", _sessionId },
            };
        }

        private async Task SendAsync(string path, Dictionary<string, object> message)
        {
            // The URL is read once so the token always matches it: the public token goes only with
            // the production URL, and the development token with the local collector.
            var url = Url;
            var token = url == SegmentProductionUrl ? SegmentPublicToken : SegmentDevelopmentToken;
            using (var client = new HttpClient { Timeout = Timeout })
            using (var content = new StringContent(JsonConvert.SerializeObject(message), Encoding.UTF8, "application/json"))
            {
                client.DefaultRequestHeaders.UserAgent.ParseAdd($"Docker-Desktop/{_version.Informational} (Windows)");
                // Basic authentication with the token as user name and an empty password, i.e. the
                // base64 of the token followed by a colon.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(token + ":")));
                using (var response = await client.PostAsync(url + path, content).ConfigureAwait(false))
                {
                    // A non-success status throws here, and the callers catch and log it.
                    response.EnsureSuccessStatusCode();
                }
            }
        }
    }
}
