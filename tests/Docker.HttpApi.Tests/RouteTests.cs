using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Docker.ApiServices.Analytics;
using Docker.ApiServices.EngineStatus;
using Docker.ApiServices.Services;
using Docker.Core;
using Docker.Core.Features;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Docker.HttpApi.Tests
{
    /// <summary>The routes of the GUI's HTTP API, each through its controller to the real service.</summary>
    public class RouteTests : IClassFixture<HttpApiHost>
    {
        private readonly HttpApiHost _host;

        public RouteTests(HttpApiHost host)
        {
            _host = host;
        }

        private Settings Settings => _host.Di.Get<ISettingsLoader>().Get();

        [Fact]
        public async Task PingAnswersTheServerTimeInNanoseconds()
        {
            var before = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var (status, body) = await _host.SendAsync("GET", "ping");
            Assert.Equal(200, status);
            Assert.InRange((long)body["serverTime"] / 1000000L, before, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }

        [Theory]
        [InlineData("engine/start?wait=true", "start")]
        [InlineData("engine/stop", "stop")]
        [InlineData("engine/restart", "restart")]
        [InlineData("engine/switch/WINDOWS?wait=true", "switch Windows")]
        [InlineData("engine/switch/linux", "switch Linux")]
        public async Task EngineRoutesAreAcceptedAndReachTheEngines(string path, string call)
        {
            while (_host.Engines.Calls.TryDequeue(out _)) { }
            var (status, _) = await _host.SendAsync("POST", path);
            Assert.Equal(202, status);
            Assert.Equal(new[] { call }, _host.Engines.Calls.ToArray());
        }

        [Fact]
        public async Task AnUnknownEngineModeIsAnErrorResponse()
        {
            while (_host.Engines.Calls.TryDequeue(out _)) { }
            // The server's handler asks for exceptions in full, so the error comes back serialized.
            using (var response = await _host.Client.PostAsync("engine/switch/mac", null))
            {
                Assert.Equal(500, (int)response.StatusCode);
                var error = await HttpExceptionHandler.FromContentAsync(response.Content);
                Assert.IsType<FormatException>(error);
                Assert.Equal("Unrecognized engine mode mac", error.Message);
            }
            Assert.Empty(_host.Engines.Calls);
        }

        [Fact]
        public async Task SettingsAreReadAndSavedWithTheirLocks()
        {
            // A fresh profile: no settings file yet.
            File.Delete(Paths.SettingsJson);
            var (status, settings) = await _host.SendAsync("GET", "settings");
            Assert.Equal(200, status);
            Assert.Equal(Paths.DefaultVmDataFolder, (string)settings["vm"]["resources"]["dataFolder"]["value"]);
            var checkForUpdates = (bool)settings["desktop"]["checkForUpdates"]["value"];

            var values = Values(settings);
            values["vm"]["daemon"] = settings["vm"]["daemon"]["json"];
            values["desktop"]["checkForUpdates"] = !checkForUpdates;
            var (saved, after) = await _host.SendAsync("POST", "settings", values);

            Assert.Equal(200, saved);
            Assert.Equal(!checkForUpdates, (bool)after["desktop"]["checkForUpdates"]["value"]);
            Assert.Equal(!checkForUpdates, Settings.CheckForUpdates);
        }

        /// <summary>The settings as posted: each {value, locked} of the read form is its value.</summary>
        private static JToken Values(JToken token)
        {
            if (token is JObject o)
            {
                return o["locked"] != null && o.ContainsKey("value")
                    ? o["value"].DeepClone()
                    : new JObject(o.Properties().Select(p => new JProperty(p.Name, Values(p.Value))));
            }
            return token is JArray a ? new JArray(a.Select(Values)) : token.DeepClone();
        }

        [Fact]
        public async Task TheEngineStateIsReadAndTheLinuxVmReportReachesTheApplication()
        {
            _host.Di.Get<IEngineStateHandler>().State = EngineState.Starting;
            var (status, state) = await _host.SendAsync("GET", "docker");
            Assert.Equal(200, status);
            Assert.Equal("starting", (string)state["state"]);
            Assert.Equal("linux", (string)state["mode"]);

            var mediator = _host.Di.Get<Mediator<DaemonStatusReceivedFromLinux>>();
            Assert.Equal(204, (await _host.SendAsync("POST", "docker", new { state = "running", mode = "windows" })).Status);
            Assert.Equal(ContainerEngineStatus.Running, mediator.LastValue.Status);
        }

        [Fact]
        public async Task KubernetesStateStoredByTheVmIsReadBackWithTheSetting()
        {
            Assert.Equal(200, (await _host.SendAsync("POST", "kubernetes", new { state = "running" })).Status);
            var (status, state) = await _host.SendAsync("GET", "kubernetes");
            Assert.Equal(200, status);
            Assert.Equal("running", (string)state["state"]);
            Assert.Equal(Settings.KubernetesEnabled, (bool)state["enabled"]);
            Assert.True(Settings.KubernetesInitialInstallPerformed);
        }

        [Fact]
        public async Task PostedFeaturesReplaceTheExperimentalFeatures()
        {
            var features = new { ProUser = new { enabled = true }, mutagenV0 = new { name = "mutagenV0", enabled = true } };
            Assert.Equal(204, (await _host.SendAsync("POST", "features/update", features)).Status);
            var experimental = _host.Di.Get<IExperimentalFeatures>();
            Assert.True(experimental.IsEnabled("ProUser"));
            Assert.True(experimental.MutagenFeature());
            Assert.Equal("mutagenV0", experimental.Get("mutagenV0").Name);
        }

        [Fact]
        public async Task NetworkSettingsAreAppliedWithAnEngineRestart()
        {
            while (_host.Engines.Calls.TryDequeue(out _)) { }
            var (status, network) = await _host.SendAsync("POST", "networks", new { automaticDNS = false, dns = "10.0.0.53" });
            Assert.Equal(200, status);
            Assert.False((bool)network["values"]["automaticDNS"]);
            Assert.Equal("10.0.0.53", (string)network["values"]["dns"]);
            Assert.False((bool)network["locks"]["dnsLocked"]);
            Assert.Equal("10.0.0.53", Settings.DNS);
            // The route answers before the restart ends. The engine of the settings, stopped till
            // now, is started.
            for (var i = 0; i < 100 && _host.Engines.Calls.IsEmpty; i++)
            {
                await Task.Delay(100);
            }
            Assert.Equal(new[] { "HyperV start" }, _host.Engines.Calls.ToArray());
        }

        [Fact]
        public async Task SubscribedClientsGetTheEngineStateAndUnreachableOnesAreRefused()
        {
            var pipe = "httpapi-client-" + Guid.NewGuid().ToString("N");
            using (var client = new PipeRecorder(pipe))
            {
                Assert.Equal(200, (await _host.SendAsync("POST", "notifications/subscriptions", new { address = @"\\.\pipe\" + pipe })).Status);
                _host.Di.Get<IEngineStateHandler>().State = EngineState.Stopping;
                var posted = client.Next();
                while ((string)posted.Body["State"] != "stopping")
                {
                    posted = client.Next(); // an earlier state may still be on its way
                }
                Assert.Equal("/engine/state", posted.Path);
                Assert.Equal(200, (await _host.SendAsync("DELETE", "notifications/subscriptions?address=" + pipe)).Status);
            }

            var (status, error) = await _host.SendAsync("POST", "notifications/subscriptions", new { address = "httpapi-nobody-" + Guid.NewGuid().ToString("N") });
            Assert.Equal(400, status);
            Assert.StartsWith("Could not connect to requested named pipe", (string)error["message"]);
        }

        /// <summary>The properties of the last event of that kind the analytics service was given.</summary>
        private JToken LastEvent(AnalyticEvents kind) =>
            JToken.FromObject(_host.Analytics.Events.Last(e => e.Event == kind).Properties);

        [Fact]
        public async Task UsageAndTimingsGoOutWithTheHeartbeatSentOnRequest()
        {
            await _host.SendAsync("POST", "usage", new { command = "open", context = "dashboard", count = 2 });
            await _host.SendAsync("POST", "usage/timing", new { name = "start", duration = 300 });
            await _host.SendAsync("POST", "usage/timing", new { name = "start", duration = 100 });
            await _host.SendAsync("POST", "usage/send");

            var heartbeat = LastEvent(AnalyticEvents.DailyHeartbeat);
            Assert.Equal(2, (int)heartbeat["usage"]["dashboard/open"]);
            Assert.Equal(1, (int)heartbeat["usage"]["sentFromHttpApi"]);
            Assert.Equal(200, (long)heartbeat["timings"]["start"]);
        }

        [Fact]
        public async Task CliUsageGoesOutOnItsOwnSend()
        {
            await _host.SendAsync("POST", "usage/cli", new { command = "ps", count = 3 });
            await _host.SendAsync("POST", "usage/send-cli");

            Assert.Equal(3, (int)LastEvent(AnalyticEvents.DailyCliUsage)["usage"]["ps"]);
        }

        [Fact]
        public async Task FrontEndEventsAreTrackedWithTheirProperties()
        {
            await _host.SendAsync("POST", "analytics/track", new { @event = "AppLaunched", body = new { origin = "ui" } });

            Assert.Equal("ui", (string)LastEvent(AnalyticEvents.AppLaunched)["origin"]);
        }

        [Fact]
        public async Task VersionsComeFromTheProgramAndItsComponents()
        {
            var (status, versions) = await _host.SendAsync("GET", "versions");
            Assert.Equal(200, status);
            var version = _host.Di.Get<IVersion>();
            Assert.Equal(version.Informational, (string)versions["appVersion"]);
            Assert.Equal(version.BuildNumber.ToString(), (string)versions["buildNumber"]);
            Assert.Equal("20.10.0", (string)versions["engineVersion"]);
            Assert.Equal("0.6.3", (string)versions["credentialHelpersVersion"]);
            Assert.Equal("0123456789abcdef", (string)versions["gitCommit"]);
        }

        [Fact]
        public async Task Wsl2DistrosAreTheUsersWsl2Ones()
        {
            var repoRoot = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(repoRoot, "stubs", "wsl")))
            {
                repoRoot = Path.GetDirectoryName(repoRoot);
            }
            var distros = Path.Combine(_host.Home, "distros");
            File.WriteAllText(distros, "Ubuntu Running 2\ndocker-desktop Running 2\nLegacy Stopped 1\nDebian Stopped 2\n");
            Environment.SetEnvironmentVariable("WSL_STUB_DISTROS", distros);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(repoRoot, "stubs", "wsl") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

            var (status, names) = await _host.SendAsync("GET", "settings/wsl2-distros");
            Assert.Equal(200, status);
            Assert.Equal(new[] { "Debian", "Ubuntu" }, names.ToObject<string[]>());
        }
    }
}
