using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Docker.ApiServices.Analytics;
using Docker.ApiServices.Kubernetes;
using Docker.ApiServices.Notifications;
using Docker.ApiServices.StateMachines;
using Docker.ApiServices.Update;
using Docker.ApiServices.UserPrompts;
using Docker.Core;
using Docker.Core.Di;
using Docker.Core.Features;
using Docker.Engines;
using Docker.HttpApi.Startup;
using Docker.WPF;
using Docker.WPF.Kubernetes;
using Docker.WPF.Nps;
using Docker.WPF.Registries;
using HttpOverStream.NamedPipe;
using HttpOverStream.Server.Owin;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Owin;

namespace Docker.HttpApi.Tests
{
    /// <summary>
    /// The HTTP API as the GUI serves it: Server.Start on a pipe of this run, a ServiceActivator on
    /// a container bound as the GUI binds it in unattended mode, called through the pipe client.
    /// The settings folders of the run are temporary. One host serves all the tests: a
    /// second Web API server in the process would meet the Windows-only management assembly.
    /// </summary>
    public sealed class HttpApiHost : IDisposable
    {
        private readonly IDisposable _server;

        public HttpApiHost()
        {
            Home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "httpapi-" + Guid.NewGuid().ToString("N"))).FullName;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "roaming"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "local"));
            // WSL 2 needs a Windows build the program reads from the registry (emulated under Mono).
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                if (key.GetValue("CurrentBuild") == null)
                {
                    key.SetValue("CurrentBuild", "19045");
                }
            }
            Di = new Singletons(new GuiModule());
            PipeName = "httpapi-test-" + Guid.NewGuid().ToString("N");
            _server = Server.Start(PipeName, new ServiceActivator(Di));
            Client = new NamedPipeHttpClientBuilder(PipeName).Build();
            // Web API looks for its controllers at the first request, which under Mono must come
            // before anything loads the Windows-only management assembly.
            Client.GetAsync("ping").Wait();
        }

        public string Home { get; }

        public string PipeName { get; }

        public Singletons Di { get; }

        public HttpClient Client { get; }

        public RecordingEngines Engines => (RecordingEngines)Di.Get<IEngines>();

        public RecordingAnalytics Analytics => (RecordingAnalytics)Di.Get<IAnalytics>();

        public async Task<(int Status, JToken Body)> SendAsync(string method, string path, object body = null)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), path);
            if (body != null)
            {
                request.Content = new StringContent(JToken.FromObject(body).ToString(), System.Text.Encoding.UTF8, "application/json");
            }
            using (var response = await Client.SendAsync(request))
            {
                var text = await response.Content.ReadAsStringAsync();
                return ((int)response.StatusCode, text.Length == 0 ? null : JToken.Parse(text));
            }
        }

        public void Dispose()
        {
            _server.Dispose();
            Directory.Delete(Home, true);
        }
    }

    /// <summary>
    /// The GUI's module in unattended mode, less what needs its Windows host: its engines record
    /// the calls, the analytics service records the events instead of sending them, the tray
    /// notifications are the no-op ones, and the engine states go to no listener.
    /// </summary>
    internal class GuiModule : Module
    {
        protected override void Configure()
        {
            Bind(new CommandLineOptions(new[] { "--unattended" }));
            Bind(new Logger("gui"));
            Bind<IUpdateChecker, NopUpdateChecker>();
            Bind<INPS, NopNPS>();
            Bind<IExperimentalFeatures, ExperimentalFeatures>();
            Bind<IEngines, RecordingEngines>();
            Bind<ITrackingIdProvider, TrackingSettings>();
            Bind<ISystrayNotifications, NoOpSystrayNotifications>();
            Bind<IKubectlLockedNotifier, WpfKubectlLockedNotifier>();
            Bind<IPromptLogin, NoOpPromptLogin>();
            Bind<IPromptShareDirectory, NoOpPromptShareDirectory>();
            Bind<ITutorialShower, NopTutorialShower>();
            Bind<IBackendExceptionReplier, UnattendedBackendExceptionReplier>();
            Bind<IWSLIntegrationPrompt, NoOpWSLIntegrationPrompt>();
            Bind<IAnalytics, RecordingAnalytics>();
            // The GUI's engines group drives these for an apply-and-restart.
            var calls = new ConcurrentQueue<string>();
            Bind(calls);
            Bind<ILinuxHyperVEngine>(new RecordingEngine(EngineType.HyperV, calls));
            Bind<ILinuxWSL2Engine>(new RecordingEngine(EngineType.WSL2, calls));
            Bind<IWindowsContainersEngine>(new RecordingEngine(EngineType.WindowsContainers, calls));
            Bind<IEngineStateChangeSink, NoStateListener>();
        }
    }

    /// <summary>
    /// The engines group: the calls the engine routes make are recorded; an apply-and-restart is
    /// the GUI's own, over engines that record what they are asked, in the same recording.
    /// </summary>
    public class RecordingEngines : IEngines
    {
        private readonly Engines.Engines _engines;

        public RecordingEngines(Engines.Engines engines, ConcurrentQueue<string> calls)
        {
            _engines = engines;
            Calls = calls;
        }

        public ConcurrentQueue<string> Calls { get; }

        private Task Record(string call)
        {
            Calls.Enqueue(call);
            return Task.CompletedTask;
        }

        public Task StartAsync() => Record("start");
        public Task StopAsync(bool allEngines = false) => Record(allEngines ? "stop all" : "stop");
        public Task ResetToDefaultAsync() => Record("reset");
        public Task StopAndDestroyAsync(ContainerEngineMode mode, bool keepDisk) => Record("destroy " + mode);
        public Task RestartAsync(Settings previous = null) => Record("restart");
        public Task SwitchDaemonAsync(ContainerEngineMode? mode) => Record("switch " + mode);
        public Task RemoveDataAsync(bool hyperV, bool wsl2, bool windowsContainers) => Record("remove data");

        public Task ApplyAndRestartAsync(Action<Settings> changes = null) => _engines.ApplyAndRestartAsync(changes);
    }

    /// <summary>An engine (a Windows host): what it is asked is recorded with its type.</summary>
    public class RecordingEngine : ILinuxHyperVEngine, ILinuxWSL2Engine, IWindowsContainersEngine
    {
        private readonly ConcurrentQueue<string> _calls;

        public RecordingEngine(EngineType type, ConcurrentQueue<string> calls)
        {
            Type = type;
            _calls = calls;
        }

        public EngineType Type { get; }

        private Task Record(string call)
        {
            _calls.Enqueue(Type + " " + call);
            return Task.CompletedTask;
        }

        public Task DoStartAsync(CancellationToken cancellationToken) => Record("start");
        public Task DoStopAsync(CancellationToken cancellationToken) => Record("stop");
        public Task DoCheckPreconditionsAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task DoDestroyAsync(bool keepData) => Record("destroy");
        public ValueTask StartProxyAsync() => new ValueTask(Record("proxy"));
    }

    /// <summary>The GUI's state listener names WPF types, which Mono lacks: here the states go nowhere.</summary>
    public class NoStateListener : IEngineStateChangeSink
    {
        public void Post(IEngineStateMachine stateMachine, IEngineState state)
        {
        }
    }

    /// <summary>The analytics service (outside): events are recorded, nothing is sent.</summary>
    public class RecordingAnalytics : IAnalytics
    {
        public ConcurrentQueue<(AnalyticEvents Event, IDictionary<string, object> Properties)> Events { get; } =
            new ConcurrentQueue<(AnalyticEvents, IDictionary<string, object>)>();

        public bool RedirectOn8084 { get; set; }

        public void Track(AnalyticEvents analyticEvent, IDictionary<string, object> additionalProperties = null) =>
            Events.Enqueue((analyticEvent, additionalProperties));

        public Task TrackAsync(AnalyticEvents analyticEvent, IDictionary<string, object> additionalProperties = null)
        {
            Track(analyticEvent, additionalProperties);
            return Task.CompletedTask;
        }

        public void Identify(IDictionary<IdentityKey, object> additionalTraits = null)
        {
        }
    }

    /// <summary>A pipe server, as a UI client or the backend runs one, keeping what is posted to it.</summary>
    public sealed class PipeRecorder : IDisposable
    {
        private readonly IDisposable _server;

        public PipeRecorder(string pipeName)
        {
            _server = CustomListenerHost.Start(app => app.Use(async (context, next) =>
            {
                Requests.Add((context.Request.Path, JToken.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync())));
            }), new NamedPipeListener(pipeName));
        }

        public BlockingCollection<(string Path, JToken Body)> Requests { get; } = new BlockingCollection<(string, JToken)>();

        public (string Path, JToken Body) Next() =>
            Requests.TryTake(out var request, TimeSpan.FromSeconds(15)) ? request : throw new TimeoutException("nothing was posted");

        public void Dispose() => _server.Dispose();
    }
}
