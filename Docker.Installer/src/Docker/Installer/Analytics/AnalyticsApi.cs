/*
 * Sends installer telemetry events over HTTP as JSON. Each public method builds an event-specific
 * property dictionary and passes it to Track, which creates a fresh event id and UTC time.
 * TrackMarlin then wraps these, together with a shared context of app and OS versions and a
 * per-instance session id, in a MarlinMessage. It posts the message with a short-lived HttpClient
 * and reports whether the status was a success. The endpoint and API key are fixed at
 * construction: unattended runs and local builds go to a loopback port, and other runs go to a
 * remote endpoint. Metadata collected through AddInstallMetadata is held until
 * TrackEventInstallFinished sends it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Docker.Core;
using Docker.Core.Logging;
using Docker.Installer.Stubs;
using Newtonsoft.Json.Linq;

namespace Docker.Installer.Analytics
{
    public class AnalyticsApi : IAnalytics
    {
        private const string MarlinProductionUrl = "https://events.example/events";
        private const string MarlinStageUrl = "https://events-stage.example/events";
        private const string MarlinProductionApiKey = "YOUR_PRODUCTION_API_KEY";
        private const string MarlinStageApiKey = "YOUR_STAGE_API_KEY";
        private readonly ILogger _log;
        private readonly TrackingSettings _tracking;
        private readonly IVersion _version;
        /// <summary>
        /// Generated once per instance, so every event sent by one AnalyticsApi carries the same
        /// session id in its context.
        /// </summary>
        private readonly string _sessionId;
        private readonly string _marlinUrl;
        private readonly string _marlinApiKey;
        /// <summary>
        /// Accumulates pairs from AddInstallMetadata; this same dictionary object is sent as the
        /// event properties of TrackEventInstallFinished.
        /// </summary>
        private Dictionary<string, object> _installMetadata;

        public AnalyticsApi(ILogger log, InstallerSettings settings, TrackingSettings tracking, IVersion version)
        {
            _log = log;
            _tracking = tracking;
            _version = version;
            _sessionId = Guid.NewGuid().ToString();
            _marlinUrl = GetMarlinUrl(settings, version);
            // Any URL other than the production one, including the loopback URL, is paired with
            // the stage key.
            _marlinApiKey = _marlinUrl != MarlinProductionUrl ? MarlinStageApiKey : MarlinProductionApiKey;
            _installMetadata = new Dictionary<string, object>();
        }

        private static string GetMarlinUrl(InstallerSettings settings, IVersion version)
        {
            // Unattended runs and local builds send to a loopback listener rather than a remote
            // endpoint; the port can be overridden by a positive telemetryPort in Paths.FlagsJson.
            if (settings.UISettings.Unattended || version.IsLocalBuild())
            {
                var port = 8084;
                if (File.Exists(Paths.FlagsJson))
                {
                    try
                    {
                        var json = File.ReadAllText(Paths.FlagsJson);
                        var flags = JObject.Parse(json);
                        // A zero or negative value, or any read or parse exception, leaves the
                        // default 8084; e.g. telemetryPort 9000 gives port 9000.
                        var telemetryPort = flags.Value<int>("telemetryPort");
                        if (telemetryPort > 0)
                        {
                            port = telemetryPort;
                        }
                    }
                    catch
                    {
                        // Ignore malformed JSON or other errors, use default port
                    }
                }
                return $"http://127.0.0.1:{port}";
            }

            return version.IsLocalBuild() ? MarlinStageUrl : MarlinProductionUrl;
        }

        /// <summary>
        /// The caller cannot await this async void method; Track catches its own exceptions and
        /// only logs them as warnings.
        /// </summary>
        public async void TrackEventInstallStarted(string packageUrl)
        {
            await Track(AnalyticEvents.EventInstallingUpdate, new Dictionary<string, object>
            {
                { "url", packageUrl },
            });
        }

        /// <summary>
        /// Returns the Task so the caller can wait for the post; the properties are whatever
        /// AddInstallMetadata has stored up to this call.
        /// </summary>
        public Task TrackEventInstallFinished()
        {
            // MarlinMessage adds a timestamp key to this dictionary when it lacks one, so that key
            // stays in _installMetadata after the first send.
            return Track(AnalyticEvents.EventInstallFinished, _installMetadata);
        }

        public async void TrackActionCancelInstall()
        {
            await Track(AnalyticEvents.ActionCancelInstall);
        }

        public async void TrackEventFailToInstall(Exception exception)
        {
            // Sends the outermost exception's message plus the stack traces of its whole
            // inner-exception chain.
            await Track(AnalyticEvents.EventFailToInstall, GetExceptionProperties(exception));
        }

        public async void TrackEventProcessLock(IEnumerable<string> processNames)
        {
            // The sequence is stored as given and is only enumerated when the message is
            // serialized.
            await Track(AnalyticEvents.EventProcessLock, new Dictionary<string, object>
            {
                { "processes", processNames },
            });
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
            await Track(AnalyticEvents.EventCheckForUpdateInfo,
                new Dictionary<string, object>
                {
                    { "message", message },
                });
        }

        /// <summary>
        /// Returns the Task so callers can await the post; success is serialized as a JSON boolean.
        /// </summary>
        public Task TrackEventUpdateReverted(bool success)
        {
            return Track(AnalyticEvents.EventUpdateReverted, new Dictionary<string, object>
            {
                { "success", success },
            });
        }

        public async void TrackEventScheduleDeletion(string dir, string path)
        {
            // Expects path to begin with dir; the prefix and any leading separators are removed,
            // e.g. dir C:\D and path C:\D\bin\x.dll give bin\x.dll.
            var relativePath = path.Substring(dir.Length).TrimStart(Path.DirectorySeparatorChar);
            await Track(AnalyticEvents.EventEventScheduleDeletion, new Dictionary<string, object>
            {
                { "path", relativePath },
            });
        }

        public void AddInstallMetadata(string key, object value)
        {
            // Indexer assignment, so adding an existing key replaces its value instead of
            // throwing.
            _installMetadata[key] = value;
        }

        private static Dictionary<string, object> GetExceptionProperties(Exception ex)
        {
            // Walks the InnerException chain and puts a separator line before every inner trace;
            // e.g. an exception with one inner gives outer trace, separator, inner trace.
            var stacks = new StringBuilder();
            var inner = ex;
            while (inner != null)
            {
                if (stacks.Length > 0)
                {
                    stacks.AppendLine("Inner exception stack trace:");
                }

                // A null StackTrace, as on an exception that was never thrown, adds only an empty
                // line.
                stacks.AppendLine(inner.StackTrace);
                inner = inner.InnerException;
            }

            return new Dictionary<string, object>
            {
                { "error", ex.Message },
                { "stack", stacks.ToString() },
            };
        }

        private async Task Track(AnalyticEvents eventType, Dictionary<string, object>? additionalProperties = null)
        {
            // One id and time per call; the time becomes both the millisecond event_timestamp and
            // the ISO 8601 timestamp property.
            var eventUuid = Guid.NewGuid().ToString();
            var utcNow = DateTime.UtcNow;

            // A non-success status and any exception, including the request timeout, both end in a
            // warning log only, so awaiting Track never throws from the send.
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

        private async Task<bool> TrackMarlin(string eventUuid, AnalyticEvents eventType, DateTime utcNow,
            Dictionary<string, object> additionalProperties = null)
        {
            // The context dictionary is rebuilt for every event.
            var marlinMessage = new MarlinMessage(_tracking, eventUuid, eventType, utcNow, GetContext(), additionalProperties);
            var content = new StringContent(marlinMessage.ToString(), Encoding.UTF8, "application/json");
            // A new client per event, disposed when TrackMarlin returns, carrying the user agent
            // and API key headers.
            using var client = GetConfiguredClient();
            // A local URL gets the track path appended; the production and stage URLs are their
            // events route already and are used as they are.
            var url = _marlinUrl == MarlinProductionUrl || _marlinUrl == MarlinStageUrl ? _marlinUrl : _marlinUrl + "/v1/track";
            var response = await client.PostAsync(url, content);
            return response.IsSuccessStatusCode;
        }

        /// <summary>
        /// ARM64 in PROCESSOR_ARCHITECTURE, compared case-insensitively, gives arm64; otherwise
        /// process bitness decides, so a 32-bit process reports x86 even on a 64-bit system.
        /// </summary>
        private static string GetSystemArch()
        {
            string processorArch = System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
            if (!string.IsNullOrEmpty(processorArch) &&
                processorArch.Equals("ARM64", StringComparison.OrdinalIgnoreCase))
            {
                return "arm64";
            }

            return Environment.Is64BitProcess ? "amd64" : "x86";
        }

        private Dictionary<string, object> GetContext()
        {
            // Keys containing spaces are sent exactly as written; the build number is sent as a
            // string while the other version parts keep their own types.
            return new Dictionary<string, object>
            {
                { "app major version", _version.Major },
                { "app minor version", _version.Minor },
                { "app patch version", _version.Patch },
                { "app version name", _version.Informational.ToLower() },
                { "build number", _version.BuildNumber.ToString() },
                { "direct", true },
                { "os", "windows" },
                { "os language", _version.OsVersion.OsLanguage },
                { "os major version", _version.OsVersion.OsMajorVersion },
                { "os minor version", _version.OsVersion.OsMinorVersion },
                { "os patch version", _version.OsVersion.OsPatchVersion },
                { "sessionId", _sessionId },
            };
        }

        /// <summary>
        /// Covers each whole request; when it is exceeded the post throws, and Track logs the
        /// exception.
        /// </summary>
        private static readonly TimeSpan _timeout = TimeSpan.FromSeconds(10);

        private HttpClient GetConfiguredClient()
        {
            var client = new HttpClient { Timeout = _timeout };
            // The user agent combines the informational version, the platform, the GetSystemArch
            // result and the word Installer.
            client.DefaultRequestHeaders.UserAgent.ParseAdd($"Docker-Desktop/{_version.Informational} (Windows; {GetSystemArch()}; Installer)");
            client.DefaultRequestHeaders.Add("X-API-KEY", _marlinApiKey);
            return client;
        }

        /// <summary>
        /// Snapshot of one event, serialized by ToString into a JSON payload holding a single
        /// record.
        /// </summary>
        private class MarlinMessage
        {
            private readonly AnalyticEvents _eventType;
            private readonly TrackingSettings _trackingSettings;
            private readonly Dictionary<string, object> _context;
            private readonly Dictionary<string, object> _event;
            private readonly string _eventUuid;
            private readonly long _timestamp;

            public MarlinMessage(
                TrackingSettings trackingSettings,
                string eventUuid,
                AnalyticEvents eventType,
                DateTime utcNow,
                Dictionary<string, object> context,
                Dictionary<string, object>? @event)
            {
                _trackingSettings = trackingSettings;
                _eventType = eventType;
                _context = context;
                // A null property set becomes an empty dictionary, so a timestamp property is
                // always present; a caller-supplied timestamp key is kept unchanged.
                _event = @event ?? new Dictionary<string, object>();
                _eventUuid = eventUuid;
                // utcNow comes from DateTime.UtcNow, so the offset is zero; e.g. one second after
                // the Unix epoch gives 1000.
                _timestamp = new DateTimeOffset(utcNow).ToUnixTimeMilliseconds();
                if (!_event.ContainsKey("timestamp"))
                {
                    _event.Add("timestamp", utcNow.ToString("o"));
                }
            }

            public override string ToString()
            {
                // A Records list with one entry: event name, millisecond timestamp, source, and a
                // properties object with context, event properties, event id and the tracking
                // settings Id.
                var root = new Dictionary<string, object>
                {
                    {
                        "Records", new List<Dictionary<string, object>>
                        {
                            new Dictionary<string, object>
                            {
                                { "event", _eventType.GetEventType() },
                                { "event_timestamp", _timestamp },
                                { "source", "desktop" },
                                {
                                    "properties", new Dictionary<string, object>
                                    {
                                        { "context", _context },
                                        { "event", _event },
                                        { "event_uuid", _eventUuid },
                                        { "desktop_instance_uuid", _trackingSettings.Id },
                                    }
                                },
                            },
                        }
                    },
                };

                // The nested dictionaries become JSON objects and the lists become arrays.
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(root);
            }
        }
    }
}
