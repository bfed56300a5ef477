/*
 * Sends installer analytics events as HTTP POSTs to Segment's track endpoint. Each public Track*
 * method may build a TrackMessage holding either text or an exception, then awaits the private
 * Track. Track wraps the session id, tracking settings, version and message into a SegmentMessage,
 * turns it into a JSON string, and posts it with a new HttpClient. That client uses Basic auth
 * with a write key chosen by build number. The public methods are async void, so callers cannot
 * await them or see their results; a non-success status or any exception is written to the console
 * and not rethrown. RedirectOn8084 sends every request to a local listener instead of Segment.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommunityInstaller.Stubs;

namespace CommunityInstaller.Analytics
{
    /// <summary>
    ///     Api help us to track installation events to segment.io
    /// </summary>
    public class SegmentApi : IAnalytics
    {
        /// <summary>
        /// Write key used when the version's BuildNumber is nonzero; GetSourceToken picks between
        /// the two constants.
        /// </summary>
        private const string _segmentPublicToken = "YOUR_SEGMENT_WRITE_KEY";
        /// <summary>
        /// Write key used only when the version's BuildNumber is 0.
        /// </summary>
        private const string _segmentDevelopmentToken = "YOUR_SEGMENT_DEVELOPMENT_WRITE_KEY";

        /// <summary>
        /// Its Id becomes the userId field of every payload.
        /// </summary>
        private readonly TrackingSettings _tracking;
        /// <summary>
        /// Feeds the app and OS properties of each payload and also decides which write key is
        /// sent.
        /// </summary>
        private readonly IVersion _version;
        /// <summary>
        /// Created once in the constructor, so every event sent by one SegmentApi instance carries
        /// the same sessionId property; a new instance starts a new session.
        /// </summary>
        private readonly string _sessionId;

        /// <summary>
        /// Set as the Timeout of each per-request HttpClient; a post that takes longer than 10
        /// seconds throws, and the calling Track* method catches and logs it.
        /// </summary>
        private static readonly TimeSpan _timeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Read on every request, so changing RedirectOn8084 after construction affects the next
        /// event sent; "/v1/track" is appended to either base.
        /// </summary>
        private string BaseURL => RedirectOn8084 ? "http://127.0.0.1:8084" : "https://api.segment.io";

        public bool RedirectOn8084 { get; set; }

        /// <summary>
        /// settings must be non-null and have UISettings, because its Unattended flag is read here.
        /// </summary>
        public SegmentApi(InstallerSettings settings, TrackingSettings tracking, IVersion version)
        {
            _tracking = tracking;
            _version = version;
            _sessionId = Guid.NewGuid().ToString();
            // Unattended runs start out posting to the local address; a caller can still change
            // the setter afterward.
            this.RedirectOn8084 = settings.UISettings.Unattended;
        }

        //
        // Track events
        //

        public async void TrackEventInstallStarted()
        {
            // Every Track* method below has this shape: await Track, write a console line when the
            // response status is not a success, and catch any exception (network error, timeout,
            // serialization error) so that nothing escapes the async void method.
            try
            {
                var success = await this.Track(AnalyticEvents.EventInstallStarted);
                if (!success)
                {
                    // Reached when the server answered with a non-2xx status; the status code
                    // itself is not logged.
                    Console.Write("Failed to track the installer started event");
                }
            }
            catch (Exception e)
            {
                Console.Write("Failed to track the installer started event, caused by: " + e.Message);
            }
        }

        public async void TrackActionCancelInstall()
        {
            try
            {
                var success = await this.Track(AnalyticEvents.ActionCancelInstall);
                if (!success)
                {
                    Console.Write("Failed to track the action cancel install event");
                }
            }
            catch (Exception e)
            {
                Console.Write("Failed to track the action cancel install event, caused by: " + e.Message);
            }
        }

        public async void TrackEventFailToInstall(Exception exception)
        {
            try
            {
                // The exception form makes SegmentMessage add "error" and "stack" properties
                // instead of "message".
                var success = await this.Track(AnalyticEvents.EventFailToInstall, TrackMessage.CreateExceptionMessage(exception));
                if (!success)
                {
                    Console.Write("Failed to track the fail to install event");
                }
            }
            catch (Exception e)
            {
                Console.Write("Failed to track the fail to install event, caused by: " + e.Message);
            }
        }

        public async void TrackEventProcessLock(IEnumerable<string> processNames)
        {
            try
            {
                // Names are joined with newlines, which Escape later turns into spaces, so ["a",
                // "b"] is sent as "a b"; a null sequence makes String.Join throw, and the catch
                // below logs it.
                var success = await this.Track(AnalyticEvents.EventProcessLock, TrackMessage.CreateInformationMessage(String.Join("\n", processNames)));
                if (!success)
                {
                    Console.Write("Failed to track the process lock event");
                }
            }
            catch (Exception e)
            {
                Console.Write("Failed to track the process lock event, caused by: " + e.Message);
            }
        }

        public async void TrackEventUninstallStarted()
        {
            try
            {
                var success = await this.Track(AnalyticEvents.EventUninstallStarted);
                if (!success)
                {
                    Console.Write("Failed to track the uninstall started event");
                }
            }
            catch (Exception e)
            {
                Console.Write("Failed to track the uninstall started event, caused by: " + e.Message);
            }
        }

        public async void TrackEventCancelUninstall()
        {
            try
            {
                var success = await this.Track(AnalyticEvents.EventCancelUninstall);
                if (!success)
                {
                    Console.Write("Failed to track the cancel uninstall event");
                }
            }
            catch (Exception e)
            {
                Console.Write("Failed to track the cancel uninstall event, caused by: " + e.Message);
            }
        }

        public async void TrackEventFailToUninstall(Exception exception)
        {
            try
            {
                var success = await this.Track(AnalyticEvents.EventFailToUninstall, TrackMessage.CreateExceptionMessage(exception));
                if (!success)
                {
                    Console.Write("Failed to track the fail to install event");
                }
            }
            catch (Exception e)
            {
                Console.Write("Failed to track the fail to install event, caused by: " + e.Message);
            }
        }

        public async void TrackEventFailToPatchInstall(Exception exception)
        {
            try
            {
                var success = await this.Track(AnalyticEvents.EventFailToPatchInstall, TrackMessage.CreateExceptionMessage(exception));
                if (!success)
                {
                    Console.Write("Failed to track the fail to patch install event");
                }
            }
            catch (Exception e)
            {
                Console.Write("Failed to track the fail to patch install event, caused by: " + e.Message);
            }
        }

        public async void TrackEventCheckForUpdateInfo(string message)
        {
            try
            {
                // The text goes out as the "message" property after Escape.
                var success = await this.Track(AnalyticEvents.EventCheckForUpdateInfo, TrackMessage.CreateInformationMessage(message));
                if (!success)
                {
                    Console.Write("Failed to track the check for update info event");
                }
            }
            catch (Exception e)
            {
                Console.Write("Failed to track the check for update info event, caused by: " + e.Message);
            }
        }

        public async void TrackActionAcceptUpdate()
        {
            try
            {
                var success = await this.Track(AnalyticEvents.ActionAcceptUpdate);
                if (!success)
                {
                    Console.Write("Failed to track the action accept update event");
                }
            }
            catch (Exception e)
            {
                Console.Write("Failed to track the action accept update event, caused by: " + e.Message);
            }
        }

        public async void TrackActionCancelUpdate()
        {
            try
            {
                var success = await this.Track(AnalyticEvents.ActionCancelUpdate);
                if (!success)
                {
                    Console.Write("Failed to track the action cancel update event");
                }
            }
            catch (Exception e)
            {
                Console.Write("Failed to track the action cancel update event, caused by: " + e.Message);
            }
        }

        public async void TrackEventSkipUpdate()
        {
            try
            {
                var success = await this.Track(AnalyticEvents.EventSkipUpdate);
                if (!success)
                {
                    Console.Write("Failed to track the skip update event");
                }
            }
            catch (Exception e)
            {
                Console.Write("Failed to track the skip update event, caused by: " + e.Message);
            }
        }

        public async void TrackEventFailToCheckForUpdate(Exception exception)
        {
            try
            {
                var success = await this.Track(AnalyticEvents.EventFailToCheckForUpdate, TrackMessage.CreateExceptionMessage(exception));
                if (!success)
                {
                    Console.Write("Failed to track the fail to check for update event");
                }
            }
            catch (Exception e)
            {
                Console.Write("Failed to track the fail to check for update event, caused by: " + e.Message);
            }
        }

        //
        // Track call to segment.io
        //

        private async Task<bool> Track(AnalyticEvents eventType, TrackMessage trackMessage = null)
        {
            // Built for each call; with a null trackMessage the payload has no message, error or
            // stack property.
            var message = new SegmentMessage(_sessionId, _tracking, _version, eventType, trackMessage);

            // The JSON text is built by SegmentMessage.ToString and posted as UTF-8 with content
            // type application/json.
            var content = new StringContent(message.ToString(), Encoding.UTF8, "application/json");

            // A new client is made for each event and disposed once the response arrives, so the
            // Authorization and User-Agent headers are built again each time.
            using (var client = CreateHttpClient())
            {
                var response = await client.PostAsync(BaseURL + "/v1/track", content);
                // Only a non-success HTTP status gives false; transport failures and timeouts
                // arrive as exceptions at the calling Track* method.
                return response.IsSuccessStatusCode;
            }
        }

        //
        // Internals
        //

        private string GetSourceToken()
        {
            // Build number 0 selects the development key; any other value selects the public key.
            return _version.BuildNumber == 0 ? _segmentDevelopmentToken : _segmentPublicToken;
        }

        private HttpClient CreateHttpClient()
        {
            // HTTP Basic credentials with the write key as user name and an empty password: the
            // key plus ":" is base64-encoded, so a key "k" becomes "azo=".
            var client = new HttpClient()
            {
                Timeout = _timeout,
                DefaultRequestHeaders =
                {
                    Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(this.GetSourceToken() + ":")))
                }
            };
            // Adds a product token with an empty version to the User-Agent header of each request.
            client.DefaultRequestHeaders.UserAgent.Add(
                new ProductInfoHeaderValue("Docker-Desktop", ""));
            return client;
        }

        /// <summary>
        /// Holds either informational text or an exception; the private constructor means only the
        /// two factories create it, and each sets just one of the two.
        /// </summary>
        public class TrackMessage
        {
            private readonly string _message = null;
            private readonly Exception _exception = null;

            private TrackMessage(string message = null, Exception exception = null)
            {
                _message = message;
                _exception = exception;
            }

            public static TrackMessage CreateInformationMessage(string message)
            {
                return new TrackMessage(message);
            }

            public static TrackMessage CreateExceptionMessage(Exception exception)
            {
                return new TrackMessage(exception: exception);
            }

            /// <summary>
            /// SegmentMessage uses this to decide between the text form and the exception form; it
            /// is true only when the text is non-null.
            /// </summary>
            public bool IsMessage()
            {
                return _message != null;
            }

            public string GetMessage()
            {
                return Escape(_message);
            }

            /// <summary>
            /// Meant for the exception form, where _exception is set.
            /// </summary>
            public string GetExceptionMessage()
            {
                return Escape(_exception.Message);
            }

            public string GetExceptionStack()
            {
                // Uses the inner exception's stack when the outer one has none, as with an
                // exception that was created but never thrown, and an empty string when neither
                // has a stack.
                return Escape(_exception.StackTrace ?? _exception.InnerException?.StackTrace ?? "");
            }

            /// <summary>
            /// Makes text fit inside a JSON string literal: backslashes are doubled, CR and LF
            /// become spaces, and double quotes become single quotes; null gives "". For example,
            /// say "hi" followed by CR LF becomes say 'hi' followed by two spaces.
            /// </summary>
            private string Escape(string s)
            {
                return s?
                    .Replace("\\", "\\\\")
                    .Replace("\r", " ")
                    .Replace("\n", " ")
                    .Replace("\"", "'") ?? "";
            }
        }

        /// <summary>
        /// Builds the JSON body for one event: userId, event and a properties object made from the
        /// session, version and OS data.
        /// </summary>
        public class SegmentMessage
        {
            private string _sessionId;
            private TrackingSettings _trackingSettings;
            private IVersion _version;
            private AnalyticEvents _eventType;
            private TrackMessage _trackMessage;

            public SegmentMessage(string sessionId, TrackingSettings trackingSettings, IVersion version, AnalyticEvents eventType, TrackMessage trackMessage)
            {
                _sessionId = sessionId;
                _trackingSettings = trackingSettings;
                _version = version;
                _eventType = eventType;
                _trackMessage = trackMessage;
            }

            /// <summary>
            /// The body is built by concatenation: only the TrackMessage parts pass through Escape,
            /// while ids, version and OS values are inserted as they are. The final "}}" closes
            /// properties and then the root object, and ToTrackMessage adds its own leading comma,
            /// so the properties list is well formed whether or not it adds fields.
            /// </summary>
            public override string ToString()
            {
                return "{" +
                       "\"userId\": \"" + _trackingSettings.Id + "\"," +
                       "\"event\":\"" + _eventType.GetEventType() + "\"," +
                       "\"properties\":" + "{" + 
                       "\"sessionId\": \"" + _sessionId + "\"," +
                       ($"\"appMajorVersion\": \"{_version.Major}\", ") +
                       ($"\"appMinorVersion\": \"{_version.Minor}\",") +
                       ($"\"appPatchVersion\": \"{_version.Build}\",") +
                       ($"\"appVersionName\": \"{this.ToInformational(_version)}\",") +
                       $"\"os\": \"windows\"," +
                       $"\"os language\": \"{_version.OsVersion.OsLanguage}\"," +
                       $"\"os major version\": \"{_version.OsVersion.OsMajorVersion}\"," +
                       $"\"os minor version\": \"{_version.OsVersion.OsMinorVersion}\"," +
                       $"\"os patch version\": \"{_version.OsVersion.OsPatchVersion}\"" + ToTrackMessage(_trackMessage) +
                       "}}";
            }

            /// <summary>
            /// Lowercases the display version, so "2.0.0-Beta" becomes "2.0.0-beta"; a null
            /// Informational gives "not installed".
            /// </summary>
            private object ToInformational(IVersion version)
            {
                return version?.Informational?.ToLower() ?? "not installed";
            }

            /// <summary>
            /// Returns "" when there is no message, so the properties object ends at the OS patch
            /// version.
            /// </summary>
            private static string ToTrackMessage(TrackMessage trackMessage)
            {
                if (trackMessage == null)
                {
                    return "";
                }
                if (!trackMessage.IsMessage())
                {
                    // The exception form adds two properties, error (the exception message) and
                    // stack, both escaped.
                    return ", \"error\": \"" + trackMessage.GetExceptionMessage() + "\", " +
                           "\"stack\": \"" + trackMessage.GetExceptionStack() + "\"";
                }
                else
                {
                    // The text form adds one property, message, with its text escaped.
                    return ", \"message\": \"" + trackMessage.GetMessage() + "\"";
                }
            }
        }

    }
}
