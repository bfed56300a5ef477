using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Docker.ApiServices.DaemonOpts;
using Docker.ApiServices.EngineStatus;
using Docker.ApiServices.Services;
using Docker.ApiServices.Services.Resources;
using Docker.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Docker.ApiServices.Tests
{
    public class SettingsTests
    {
        private static SettingsResource Plain(LockSettingsResource locked)
        {
            // what the settings page posts back: the values without their locks
            var json = JObject.FromObject(locked);
            foreach (var setting in json.Descendants().OfType<JObject>().Where(o => o["Locked"] != null).ToList())
            {
                setting.Replace(setting["Value"]);
            }
            json["Vm"]["Daemon"] = json["Vm"]["Daemon"]["Json"];
            return json.ToObject<SettingsResource>();
        }

        [Fact]
        public async Task Changed_settings_are_saved_read_back_and_the_engine_restarted()
        {
            var module = new TestModule();
            var service = module.Container().Get<ISettingsService>();
            var settings = Plain(service.Get());
            settings.Vm.Daemon = "{ not json";
            var invalid = await Assert.ThrowsAsync<SettingsValidationException>(() => service.SetAsync(settings));
            Assert.Equal(new[] { "Daemon" }, invalid.ValidationFailures);
            settings = Plain(service.Get());
            settings.Desktop.AutoStart = false;
            settings.Vm.Network.Dns = "1.1.1.1";
            settings.Vm.Kubernetes.StackOrchestrator = true;
            // a CLI config written by the command line, without the orchestrator
            File.WriteAllText(Paths.DockerClientConfigFile, "{\"credsStore\":\"desktop\"}");

            var result = await service.SetAsync(settings);

            Assert.False(result.Desktop.AutoStart.Value);
            Assert.Equal("1.1.1.1", service.Get().Vm.Network.Dns.Value);
            var saved = new SettingsLoader().Get();
            Assert.False(saved.AutoStart);
            Assert.Equal("1.1.1.1", saved.DNS);
            Assert.Equal("kubernetes", new CliOptions(File.ReadAllText(Paths.DockerClientConfigFile)).StackOrchestrator);
            Assert.Equal(new[] { "restart with previous" }, module.Engines.Calls);
        }

        [Fact]
        public async Task A_request_changing_nothing_saves_and_restarts_nothing_and_reports_the_engine_state()
        {
            var module = new TestModule();
            var container = module.Container();
            var service = container.Get<ISettingsService>();

            await service.SetAsync(Plain(service.Get()));

            Assert.Empty(module.Engines.Calls);
            var events = container.Get<IEngineStateNotificationRecorder>().GetLast5Events();
            Assert.Equal(new[] { "updating", "stopped" }, events.Select(e => e.State));
        }

        [Fact]
        public async Task A_change_to_a_locked_setting_is_refused_and_nothing_is_saved()
        {
            var module = new TestModule();
            module.Enterprise = JsonConvert.DeserializeObject<EnterpriseConfigurationFile>("{\"linuxVM\":{\"dns\":{\"value\":\"8.8.8.8\",\"locked\":true},\"socksProxyPort\":{\"value\":0,\"locked\":true}}}");
            var service = module.Container().Get<ISettingsService>();
            var settings = Plain(service.Get());
            settings.Desktop.AutoStart = false;
            settings.Vm.Network.Dns = "1.1.1.1";
            settings.Vm.Network.SocksProxy = 1080;
            // the file leaves the data folder out, so it stays the user's to change
            settings.Vm.Resources.DataFolder = Path.Combine(Path.GetTempPath(), "data");

            var refused = await Assert.ThrowsAsync<SettingsLockedException>(() => service.SetAsync(settings));

            Assert.Equal(new[] { "Networks/Dns", "Networks/SocksPort" }, refused.LockedChanges);
            Assert.True(new SettingsLoader().Get().AutoStart);
            Assert.Empty(module.Engines.Calls);
        }

        [Fact]
        public void Daemon_options_are_kept_per_engine_mode_and_default_when_missing()
        {
            var loader = new TestModule().Container().Get<IDaemonOptionsLoader>();
            Assert.False((bool)JObject.Parse(loader.GetAsJson(ContainerEngineMode.Default))["debug"]);

            loader.Save(ContainerEngineMode.Windows, new DaemonOptions("{\"debug\":true}"));

            Assert.True((bool)JObject.Parse(loader.GetAsJson(ContainerEngineMode.Windows))["debug"]);
            Assert.False((bool)JObject.Parse(loader.GetAsJson(ContainerEngineMode.Linux))["debug"]);
            Assert.ThrowsAny<JsonException>(() => loader.Save(ContainerEngineMode.Linux, new DaemonOptions("not json")));
        }
    }
}
