/*
 * Sends installer analytics events to two HTTP endpoints, a Segment track endpoint and a second
 * one called Marlin here, with the addresses and keys chosen once in the constructor. Each public
 * Track method gathers optional properties and calls Track. Track stamps one event id and one UTC
 * time, then posts a SegmentMessage and then a MarlinMessage. Both messages carry the context from
 * GetContext, which includes a session id fixed for the life of the instance. Each post uses a new
 * HttpClient with a ten second timeout, and a failed post is logged as a warning rather than
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Docker.Core;
using Docker.Core.Logging;
using Docker.Installer.Stubs;
using Newtonsoft.Json.Linq;

namespace Docker.Installer.Analytics
{
    /// <summary>
    /// Implements IAnalytics. One instance holds a single session id, so every event it sends
    /// carries that id.
    /// </summary>
    public class SegmentApi : IAnalytics
    {
        private const string SegmentProductionUrl = "https://api.segment.io";
        /// <summary>
        /// Used for unattended installs and local builds, unless the flags file supplies a port.
        /// </summary>
        private const string SegmentLocalUrl = "http://127.0.1:8084";
        private const string SegmentPublicToken = "SEGMENT_PRODUCTION_TOKEN_PLACEHOLDER";
        private const string SegmentDevelopmentToken = "SEGMENT_DEVELOPMENT_TOKEN_PLACEHOLDER";

        private const string MarlinProductionUrl = "https://api.vendor.example/events";
        private const string MarlinStageUrl = "https://api-stage.vendor.example/events";
        private const string MarlinProductionApiKey = "MARLIN_PRODUCTION_API_KEY_PLACEHOLDER";
        private const string MarlinStageApiKey = "MARLIN_STAGE_API_KEY_PLACEHOLDER";

        private readonly ILogger _log;
        private readonly TrackingSettings _tracking;
        private readonly IVersion _version;
        /// <summary>
        /// Created once in the constructor and sent as sessionId in the context of every event.
        /// </summary>
        private readonly string _sessionId;
        private readonly string _segmentUrl;
        private readonly string _segmentToken;
        private readonly string _marlinUrl;
        private readonly string _marlinApiKey;

        /// <summary>
        /// Order matters here: the Marlin URL is derived from the Segment URL. Each key is then
        /// picked by comparing its URL with the production constant, so any non-production URL gets
        /// the development token or the stage key.
        /// </summary>
        public SegmentApi(ILogger log, InstallerSettings settings,TrackingSettings tracking, IVersion version)
        {
            _log = log;
            _tracking = tracking;
            _version = version;
            _sessionId = Guid.NewGuid().ToString();
            _segmentUrl = GetSegmentUrl(settings, version);
            _marlinUrl = GetMarlinUrl(_segmentUrl, version);
            _segmentToken = _segmentUrl != SegmentProductionUrl ? SegmentDevelopmentToken : SegmentPublicToken;
            _marlinApiKey = _marlinUrl != MarlinProductionUrl ? MarlinStageApiKey : MarlinProductionApiKey;
        }

        /// <summary>
        /// Starts from the production URL and switches to the local URL for unattended installs or
        /// local builds. A positive segmentPort in the flags JSON file then overrides both; for
        /// example, segmentPort 9000 yields the loopback address on port 9000, even for a normal
        /// install.
        /// </summary>
        private static string GetSegmentUrl(InstallerSettings settings, IVersion version)
        {
            var url = SegmentProductionUrl;
            if (settings.UISettings.Unattended || version.IsLocalBuild())
            {
                url = SegmentLocalUrl;
            }

            if (File.Exists(Paths.FlagsJson))
            {
                try
                {
                    var json = File.ReadAllText(Paths.FlagsJson);
                    var flags = JObject.Parse(json);
                    // Value<int> on a missing key gives 0, so only a present, positive port takes
                    // effect. Unreadable JSON or a non-numeric value falls into the empty catch
                    // and keeps the URL chosen above.
                    var port = flags.Value<int>("segmentPort");
                    if (port > 0)
                    {
                        url = $"http://127.0.0.1:{port}";
                    }
                }
                catch
                {
                    // ignore issues
                }
            }
            return url;
        }

        /// <summary>
        /// Only the production Segment URL leads to a separate Marlin endpoint: stage for local
        /// builds, production otherwise. Any other Segment URL is returned as is, so a local
        /// receiver gets both posts at one address.
        /// </summary>
        private static string GetMarlinUrl(string segmentUrl, IVersion version)
        {
            // only use marlin in production or stage.
            if (segmentUrl == SegmentProductionUrl)
            {
                return version.IsLocalBuild() ? MarlinStageUrl : MarlinProductionUrl;
            }
            return segmentUrl;
        }

        /// <summary>
        /// async void: the caller gets no task and can't wait for the posts. Track catches and logs
        /// failed posts itself.
        /// </summary>
        public async void TrackEventInstallStarted(string packageUrl)
        {
            await Track(AnalyticEvents.EventInstallingUpdate, new Dictionary<string, object> { { "url", packageUrl } });
        }

        /// <summary>
        /// Returns the Task, so this is the one event whose caller can wait until both posts have
        /// finished.
        /// </summary>
        public Task TrackEventInstallFinished()
        {
            return Track(AnalyticEvents.EventInstallFinished);
        }

        public async void TrackActionCancelInstall()
        {
            await Track(AnalyticEvents.ActionCancelInstall);
        }

        public async void TrackEventFailToInstall(Exception exception)
        {
            await Track(AnalyticEvents.EventFailToInstall, GetExceptionProperties(exception));
        }

        public async void TrackEventProcessLock(IEnumerable<string> processNames)
        {
            // processNames may be a lazy sequence. It is stored as is and enumerated when each
            // message is serialized, once for the Segment body and once for the Marlin body.
            await Track(AnalyticEvents.EventProcessLock, new Dictionary<string, object> { { "processes", processNames } });
        }

        public async void TrackEventUninstallStarted()
        {
            await Track(AnalyticEvents.EventUninstallStarted);
        }

        public async void TrackEventCancelUninstall()
        {
            await Track(AnalyticEvents.EventCancelUninstall);
        }

        public async void TrackEventFailToUninstall(Exception exception)
        {
            await Track(AnalyticEvents.EventFailToUninstall, GetExceptionProperties(exception));
        }

        public async void TrackEventFailToPatchInstall(Exception exception)
        {
            await Track(AnalyticEvents.EventFailToPatchInstall, GetExceptionProperties(exception));    
        }

        public async void TrackEventCheckForUpdateInfo(string message)
        {
            await Track(AnalyticEvents.EventCheckForUpdateInfo, new Dictionary<string, object> { { "message", message } });
        }

        public async void TrackEventScheduleDeletion(string dir, string path)
        {
            // path must start with dir, or Substring throws or cuts in the wrong place. Example:
            // dir C:\A and path C:\A\bin\x.dll give \bin\x.dll, and the trim makes it bin\x.dll.
            // An exception here happens before Track, so Track's catch blocks don't see it.
            var relativePath = path.Substring(dir.Length).TrimStart(System.IO.Path.DirectorySeparatorChar);
            await Track(AnalyticEvents.EventEventScheduleDeletion, new Dictionary<string, object> { { "path", relativePath } });
        }

        /// <summary>
        /// Joins the stack trace of the exception and of each inner exception, outermost first,
        /// with a header line before each inner trace. Only the outer Message goes into error.
        /// Example: an exception with one inner exception gives the outer trace, then the header,
        /// then the inner trace.
        /// </summary>
        private static Dictionary<string, object> GetExceptionProperties(Exception ex)
        {
            var builder = new StringBuilder();
            var e = ex;
            while (e != null)
            {
                if (builder.Length > 0)
                {
                    builder.AppendLine("Inner exception stack trace:");
                }
                builder.AppendLine(e.StackTrace);
                e = e.InnerException;
            }
            return new Dictionary<string, object> { { "error", ex.Message }, { "stack", builder.ToString() } };
        }

        /// <summary>
        /// Both posts get the same event id and the same time, so the two records carry the same
        /// values. The posts run one after the other. Each has its own try block, so the Marlin
        /// post still runs when the Segment post fails or throws.
        /// </summary>
        private async Task Track(AnalyticEvents eventType, Dictionary<string, object> additionalProperties = null)
        {
            var eventUuid = Guid.NewGuid().ToString();
            var utcNow = DateTime.UtcNow;
            try
            {
                // A non-success status returns false and is logged without detail. Timeouts,
                // transport errors and errors while building the message arrive as exceptions in
                // the catch.
                if (!await TrackSegment(eventUuid, eventType, utcNow, additionalProperties))
                {
                    _log.Warning($"Failed to track segment {eventType.GetEventType()}");
                }
            }
            catch (Exception ex)
            {
                _log.Warning($"Failed to track segment {eventType.GetEventType()}: {ex}");
            }

            try
            {
                if (!await TrackMarlin(eventUuid, eventType, utcNow, additionalProperties))
                {
                    _log.Warning($"Failed to track marlin {eventType.GetEventType()}");
                }
            }
            catch (Exception ex)
            {
                _log.Warning($"Failed to track marlin {eventType.GetEventType()}: {ex}");
            }
        }

        private async Task<bool> TrackSegment(string eventUuid, AnalyticEvents eventType, DateTime utcNow, Dictionary<string, object> additionalProperties = null)
        {
            // GetContext runs once for each message, so each post builds its own context
            // dictionary.
            var message = new SegmentMessage(_tracking, eventUuid, eventType, utcNow, GetContext(), additionalProperties);
            var content = new StringContent(message.ToString(), Encoding.UTF8, "application/json");
            // A new client is created for each post and disposed once the response arrives. Its
            // user agent and Basic authorization come from SegmentHttpClient.
            using (var client = SegmentHttpClient())
            {
                var response = await client.PostAsync($"{_segmentUrl}{SegmentTrackPath}", content);
                return response.IsSuccessStatusCode;
            }
        }

        private async Task<bool> TrackMarlin(string eventUuid, AnalyticEvents eventType, DateTime utcNow, Dictionary<string, object> additionalProperties = null)
        {
            var message = new MarlinMessage(_tracking, eventUuid, eventType, utcNow, GetContext(), additionalProperties);
            var content = new StringContent(message.ToString(), Encoding.UTF8, "application/json");
            using (var client = MarlinHttpClient())
            {
                // A local URL also gets the track path appended, so it receives both posts on the
                // same route. The production and stage URLs are used as they are.
                var url = _marlinUrl == _segmentUrl ? $"{_marlinUrl}{SegmentTrackPath}" : _marlinUrl;
                var response = await client.PostAsync(url, content);
                return response.IsSuccessStatusCode;
            }
        }

        private static string GetSystemArch()
        {
            // A value of ARM64, in any letter case, gives arm64. Otherwise Is64BitProcess
            // describes this process, not the machine, so a 32-bit process reports x86 even on a
            // 64-bit x64 machine.
            var nativeArch = System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
            if (!string.IsNullOrEmpty(nativeArch) && nativeArch.Equals("ARM64", StringComparison.OrdinalIgnoreCase))
            {
                return "arm64";
            }

            if (!Environment.Is64BitProcess)
            {
                return "x86";
            }

            return "amd64";
        }

        /// <summary>
        /// Builds a new dictionary on every call. SegmentMessage copies these entries into its
        /// properties, so an additional property named like a context key would make Dictionary.Add
        /// throw, and Track would catch and log that. The keys used by the event methods above
        /// differ from the context keys. The version name is lowercased and the build number is
        /// sent as a string.
        /// </summary>
        private Dictionary<string, object> GetContext()
        {
            return new Dictionary<string, object>
            {
                { ContextKey.MajorVersion, _version.Major },
                { ContextKey.MinorVersion, _version.Minor },
                { ContextKey.PatchVersion, _version.Patch },
                { ContextKey.AppVersionName, _version.Informational.ToLower() },
                { ContextKey.BuildNumber, _version.BuildNumber.ToString() },
                { ContextKey.AppDirect, true },
                { ContextKey.Os, "windows" },
                { ContextKey.OsLanguage, _version.OsVersion.OsLanguage },
                { ContextKey.OsMajorVersion, _version.OsVersion.OsMajorVersion },
                { ContextKey.OsMinorVersion, _version.OsVersion.OsMinorVersion },
                { ContextKey.OsPatchVersion, _version.OsVersion.OsPatchVersion },
                { ContextKey.SessionId, _sessionId },
            };
        }

        /// <summary>
        /// Shared by both client factories. A post that runs longer than this throws, and Track
        /// logs it.
        /// </summary>
        private static readonly TimeSpan _timeout = TimeSpan.FromSeconds(10);
        private HttpClient SegmentHttpClient()
        {
            var client = new HttpClient { Timeout = _timeout };
            client.DefaultRequestHeaders.UserAgent.ParseAdd($"Docker-Desktop/{_version.Informational} " +
                                                            $"(Windows; {GetSystemArch()}; Installer)");

            // Basic authentication with the token as the user name and an empty password, which is
            // why a colon follows the token before Base64 encoding.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                "Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes($"{_segmentToken}:")));

            return client;
        }

        private HttpClient MarlinHttpClient()
        {
            var client = new HttpClient { Timeout = _timeout };

            client.DefaultRequestHeaders.UserAgent.ParseAdd($"Docker-Desktop/{_version.Informational} " +
                                                            $"(Windows; {GetSystemArch()}; Installer)");

            // Marlin gets an API key header instead of Basic authentication. The user agent is
            // built the same way as for the Segment client.
            client.DefaultRequestHeaders.Add("X-API-KEY", _marlinApiKey);
            return client;
        }

        /// <summary>
        /// One Segment track call. ToString turns it into the JSON body that TrackSegment posts.
        /// </summary>
        private class SegmentMessage
        {
            private readonly TrackingSettings _trackingSettings;
            private readonly string _messageId;
            private readonly AnalyticEvents _eventType;
            private readonly string _timestamp;
            private readonly Dictionary<string, object> _context;
            private readonly Dictionary<string, object> _properties;

            public SegmentMessage(TrackingSettings trackingSettings, string eventUuid, AnalyticEvents eventType, DateTime utcNow,
                Dictionary<string, object> context, Dictionary<string, object> additionalProperties)
            {
                _trackingSettings = trackingSettings;
                _messageId = eventUuid;
                _eventType = eventType;
                _timestamp = utcNow.ToString("o");
                _context = context;
                // properties starts as a copy of the context, so adding entries leaves the context
                // dictionary untouched. Add throws when an additional property repeats a key that
                // is already present.
                _properties = new Dictionary<string, object>(context);
                if (additionalProperties != null)
                {
                    foreach (var kv in additionalProperties)
                    {
                        _properties.Add(kv.Key, kv.Value);
                    }
                }

                // A timestamp supplied by the caller is kept. Otherwise the event time is added in
                // round-trip ISO 8601 form, which ends in Z for a UTC time.
                if (!_properties.ContainsKey("timestamp"))
                {
                    _properties.Add("timestamp", _timestamp);
                }
            }

            public override string ToString()
            {
                var message = new Dictionary<string, object>
                {
                    { "messageId", _messageId },
                    { "userId", _trackingSettings.Id },
                    { "event", _eventType.GetEventType() },
                    { "context", _context },
                    { "properties", _properties },
                    { "timestamp", _timestamp },
                    { "type", "track" },
                };
                var serializer = new JavaScriptSerializer();
                return serializer.Serialize(message);
            }
        }

        /// <summary>
        /// Wraps one event as a single-item Records list. The caller's properties sit under
        /// properties.event, next to the context and the two ids.
        /// </summary>
        private class MarlinMessage
        {
            private readonly AnalyticEvents _eventType;
            private readonly TrackingSettings _trackingSettings;
            private readonly Dictionary<string, object> _context;
            private readonly Dictionary<string, object> _event;
            private readonly string _eventUuid;
            private readonly long _timestamp;

            public MarlinMessage(TrackingSettings trackingSettings, string eventUuid, AnalyticEvents eventType, DateTime utcNow,
                Dictionary<string, object> context, Dictionary<string, object> @event)
            {
                _trackingSettings = trackingSettings;
                _eventType = eventType;
                _context = context;
                // The dictionary passed in is used directly, not copied, so the timestamp added
                // below also lands in the caller's additionalProperties. Track sends the Segment
                // message first, and that message has already made its own copy.
                _event = @event ?? new Dictionary<string, object>();
                _eventUuid = eventUuid;
                // utcNow comes from DateTime.UtcNow, so the offset is zero. The result is
                // milliseconds since the Unix epoch; one second past the epoch gives 1000.
                _timestamp = (new DateTimeOffset(utcNow)).ToUnixTimeMilliseconds();
                if (!_event.ContainsKey("timestamp"))
                {
                    _event.Add("timestamp", utcNow.ToString("o"));
                }
            }

            public override string ToString()
            {
                var message = new Dictionary<string, object>
                {
                    { "Records", new List<Dictionary<string, object>>
                    {
                        new Dictionary<string, object>
                        {
                            { "event", _eventType.GetEventType() },
                            { "event_timestamp", _timestamp },
                            { "source", "desktop" },
                            { "properties", new Dictionary<string, object>
                                {
                                    { "context", _context },
                                    { "event", _event },
                                    { "event_uuid", _eventUuid },
                                    { "desktop_instance_uuid", _trackingSettings.Id }
                                }
                            },
                        }
                    }}
                };
                var serializer = new JavaScriptSerializer();
                return serializer.Serialize(message);
            }
        }

        /// <summary>
        /// Appended to the Segment URL, and also to the Marlin URL when that URL equals the Segment
        /// URL.
        /// </summary>
        private const string SegmentTrackPath = "/v1/track";

        /// <summary>
        /// Key names sent in the context dictionary. The spaces are part of the names the receivers
        /// get.
        /// </summary>
        private static class ContextKey
        {
            public const string MajorVersion = "app major version";
            public const string MinorVersion = "app minor version";
            public const string PatchVersion = "app patch version";
            public const string AppVersionName = "app version name";
            public const string BuildNumber = "build number";
            public const string AppDirect = "direct";
            public const string Os = "os";
            public const string OsLanguage = "os language";
            public const string OsMajorVersion = "os major version";
            public const string OsMinorVersion = "os minor version";
            public const string OsPatchVersion = "os patch version";
            public const string SessionId = "sessionId";
        }
    }
}
