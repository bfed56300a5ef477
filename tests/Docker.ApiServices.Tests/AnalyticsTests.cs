/*
 * Checks what the analytics code sends by pointing it at the local Collector on port 8084 and
 * reading back each request that arrives. xUnit builds a new class instance for each test, so each
 * test gets its own Collector and container, and Dispose closes the listener. The TestModule
 * leaves tracking off, so tests that need tracking turn it on through the saved settings before
 * sending. Requests come back in arrival order through Collector.Next, which fails the test after
 * ten seconds without one.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Docker.ApiServices.Analytics;
using Docker.ApiServices.Crash;
using Docker.Core;
using Docker.Core.Di;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Docker.ApiServices.Tests
{
    public class AnalyticsTests : IDisposable
    {
        private readonly Collector _collector = new Collector();
        private readonly Singletons _container = new TestModule().Container();

        public AnalyticsTests()
        {
            // Points the analytics sends at the local Collector before any test sends; the
            // TestModule has already saved tracking as off.
            _container.Get<IAnalytics>().RedirectOn8084 = true;
        }

        public void Dispose() => _collector.Dispose();

        [Fact]
        public async Task A_tracked_event_is_sent_with_the_tracking_id_the_context_and_its_properties()
        {
            // Saved after the container is built, yet the send below is expected to go out, so the
            // setting counts at the time of the call, not at resolution.
            new SettingsLoader().SaveChanges(s => s.AnalyticsEnabled = true);

            await _container.Get<IAnalytics>().TrackAsync(AnalyticEvents.ActionSettingsChanged, new Dictionary<string, object> { { "UseDnsForwarder", false } });

            // Only one request is taken, the tracked event itself; the path, the Basic
            // authorization and the JSON body are all read from it.
            var request = _collector.Next();
            Assert.Equal("/v1/track", request.Path);
            Assert.StartsWith("Basic ", request.Authorization);
            var message = JObject.Parse(request.Body);
            Assert.Equal("actionSettingsChanged", (string)message["event"]);
            Assert.Equal("track", (string)message["type"]);
            // userId carries the id held by the container's TrackingSettings, and properties hold
            // both the passed UseDnsForwarder and an os entry that the caller never supplied.
            Assert.Equal(_container.Get<TrackingSettings>().Id, (string)message["userId"]);
            Assert.False((bool)message["properties"]["UseDnsForwarder"]);
            Assert.Equal("windows", (string)message["properties"]["os"]);
        }

        [Fact]
        public void With_tracking_off_only_crash_reports_are_sent()
        {
            // Tracking is still off as the TestModule saved it, so the quit event must send
            // nothing; if it did, the first request taken would not be eventCrash and the check
            // below would fail.
            _container.Get<IAnalytics>().Track(AnalyticEvents.ActionMenuQuit);
            _container.Get<CrashAnalyticsSender>().SendAutomaticErrorAnalytics(new InvalidOperationException("boom"));

            var message = JObject.Parse(_collector.Next().Body);
            Assert.Equal("eventCrash", (string)message["event"]);
            Assert.Equal("boom", (string)message["properties"]["message"]);
        }

        [Fact]
        public void The_daily_heartbeat_sends_the_usage_added_up_since_the_last_send()
        {
            new SettingsLoader().SaveChanges(s => s.AnalyticsEnabled = true);
            var heartbeat = _container.Get<IDailyHeartbeat>();
            // Usage of one command adds up across calls: ps is sent as 2 + 1 = 3.
            heartbeat.UpdateUsage(new Usage { Command = "ps", Count = 2 });
            heartbeat.UpdateUsage(new Usage { Command = "ps", Count = 1 });
            heartbeat.UpdateCliUsage(new Usage { Command = "build", Count = 1 });
            // The pair is needed for a value under EngineStartTiming in the timings.
            heartbeat.EngineStarting();
            heartbeat.EngineStarted();

            heartbeat.TriggerHeartBeatSend();
            var first = JObject.Parse(_collector.Next().Body);
            // The second send finds the usage emptied by the first, so its usage object is empty
            // rather than holding ps again.
            heartbeat.TriggerHeartBeatSend();
            var second = JObject.Parse(_collector.Next().Body);

            Assert.Equal("dailyHeartbeat", (string)first["event"]);
            Assert.Equal(3, (int)first["properties"]["usage"]["ps"]);
            Assert.NotNull(first["properties"]["timings"][DailyHeartbeat.EngineStartTiming]);
            Assert.Empty((JObject)second["properties"]["usage"]);
        }
    }
}
