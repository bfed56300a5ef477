/*
 * Resolves the engines group from a DI module that binds three recording engines and fakes for the
 * other services, then drives start, stop and switch. Each engine and the proxy's stop append
 * "name action" to one shared list under its lock, so the order across them can be asserted.
 * Create saves the given settings before the container is built. One test checks that the WSL
 * setting picks that engine, that a version pack is chosen, and that the tutorial shows once. The
 * other checks that a switch which fails keeps the previous mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Docker.ApiServices.Analytics;
using Docker.ApiServices.Notifications;
using Docker.ApiServices.StateMachines;
using Docker.ApiServices.UserPrompts;
using Docker.Core;
using Docker.Core.BackendAPI;
using Docker.Core.Di;
using Docker.Engines;
using Docker.ManagedProcesses;
using Docker.WPF;
using Xunit;

namespace Docker.Tests
{
    /// <summary>
    /// The engines group as the container builds it, over three engines that record what they are
    /// asked to do, with the outside services replaced.
    /// </summary>
    public class EnginesTests
    {
        /// <summary>
        /// Base for the three engines; each subclass adds only the marker interface the module
        /// binds it under, plus its name and type.
        /// </summary>
        private class TestEngine : IContainerEngine
        {
            private readonly string _name;
            private readonly List<string> _log;

            protected TestEngine(string name, EngineType type, List<string> log)
            {
                _name = name;
                Type = type;
                _log = log;
            }

            public Exception StartFailure { get; set; }

            public EngineType Type { get; }

            public Task DoStartAsync(CancellationToken cancellationToken)
            {
                Add("start");
                // The method isn't async, so a set StartFailure is thrown straight to the caller
                // rather than as a faulted task, and the start is already logged by then.
                return StartFailure == null ? Task.CompletedTask : throw StartFailure;
            }

            public Task DoStopAsync(CancellationToken cancellationToken) => Add("stop");

            public Task DoCheckPreconditionsAsync(CancellationToken cancellationToken) => Task.CompletedTask;

            public Task DoDestroyAsync(bool keepData) => Add("destroy");

            public ValueTask StartProxyAsync() => new ValueTask(Add("proxy"));

            private Task Add(string what)
            {
                // The lock guards the list the proxy stop handler also writes to under the same
                // lock.
                lock (_log)
                {
                    _log.Add(_name + " " + what);
                }
                return Task.CompletedTask;
            }
        }

        private class HyperV : TestEngine, ILinuxHyperVEngine
        {
            public HyperV(List<string> log) : base("hyperv", EngineType.HyperV, log) { }
        }

        private class Wsl : TestEngine, ILinuxWSL2Engine
        {
            public Wsl(List<string> log) : base("wsl", EngineType.WSL2, log) { }
        }

        private class Windows : TestEngine, IWindowsContainersEngine
        {
            public Windows(List<string> log) : base("windows", EngineType.WindowsContainers, log) { }
        }

        private class TestModule : Module
        {
            public readonly List<string> Log = new List<string>();
            public readonly HyperV HyperV;
            public readonly Wsl Wsl;
            public readonly Windows Windows;
            public readonly SettingsLoader Settings = new SettingsLoader(TempPath.Create("settings.json"));
            public readonly Fake<IBackendAPIClient> Backend = new Fake<IBackendAPIClient>();
            public readonly Fake<IAnalytics> Analytics = new Fake<IAnalytics>();
            public readonly Fake<ITutorialShower> Tutorial = new Fake<ITutorialShower>();
            public readonly Fake<IProxyProcess> Proxy = new Fake<IProxyProcess>();

            public TestModule()
            {
                HyperV = new HyperV(Log);
                Wsl = new Wsl(Log);
                Windows = new Windows(Log);
                Proxy.On(nameof(IProxyProcess.StopAsync), _ =>
                {
                    lock (Log)
                    {
                        Log.Add("proxy stop");
                    }
                    // A default ValueTask is already complete.
                    return default(ValueTask);
                });
            }

            protected override void Configure()
            {
                // Binding these instances makes the container hand out the test's own objects,
                // whose log and StartFailure the test reads and sets.
                Bind<ILinuxHyperVEngine>(HyperV);
                Bind<ILinuxWSL2Engine>(Wsl);
                Bind<IWindowsContainersEngine>(Windows);
                Bind<ISettingsLoader>(Settings);
                Bind(Backend.Object);
                Bind(Analytics.Object);
                Bind(Tutorial.Object);
                Bind(Proxy.Object);
                Bind(new Fake<ISystrayNotifications>().Object);
                Bind(new Fake<IEngineStateChangeSink>().Object);
                Bind(new Fake<IWindowsOsInfo>().Object);
                Bind(new Fake<IUpdateToWSL2Prompt>().Object);
            }
        }

        private static (TestModule, Singletons) Create(Action<Settings> settings = null)
        {
            var module = new TestModule();
            // Settings are saved before Singletons is built, so the engines read the changed
            // values.
            module.Settings.SaveChanges(settings ?? (s => { }));
            return (module, new Singletons(module));
        }

        [Fact]
        public async Task StartRunsTheEngineOfTheSettingsWithTheFirstVersionPack()
        {
            var (module, di) = Create(s => s.WslEngineEnabled = true);
            var engines = di.Get<Engines.Engines>();

            await engines.StartAsync();
            await engines.StopAsync();

            // Stopping stops the engine first and then the proxy.
            Assert.Equal(new[] { "wsl start", "wsl stop", "proxy stop" }, module.Log);
            // No pack was active: the only one is chosen, saved without telling analytics.
            Assert.Equal("pack-1", module.Backend.Calls(nameof(IBackendAPIClient.EnableVersionPackAsync)).Single()[0]);
            var settings = module.Settings.Get();
            Assert.Equal("pack-1", settings.VersionPack);
            // args[1] of Track is the property dictionary; no call may carry the VersionPack key.
            Assert.DoesNotContain(module.Analytics.Calls(nameof(IAnalytics.Track)),
                args => (args[1] as IDictionary<string, object>)?.ContainsKey(nameof(Settings.VersionPack)) == true);
            // The tutorial shows on the first start only.
            Assert.True(settings.DisplayedTutorial);
            // A second start must not show the tutorial again.
            await engines.StartAsync();
            Assert.Single(module.Tutorial.Calls(nameof(ITutorialShower.Show)));
        }

        [Fact]
        public async Task SwitchStartsTheOtherEngineAndKeepsTheModeItFailsToReach()
        {
            var (module, di) = Create();
            var engines = di.Get<Engines.Engines>();
            var mode = di.Get<Mediator<ContainerEngineMode>>();

            // A null target switches away from the current mode; from default settings, only the
            // Windows engine is started.
            await engines.SwitchDaemonAsync(null);

            Assert.Equal(new[] { "windows start" }, module.Log);
            Assert.True(module.Settings.Get().UseWindowsContainers);
            Assert.Equal(ContainerEngineMode.Windows, mode.LastValue);

            // In this test, Linux mode is reached through the Hyper-V engine, whose start now
            // throws.
            module.HyperV.StartFailure = new InvalidOperationException("no VM");
            module.Log.Clear();
            await Assert.ThrowsAsync<InvalidOperationException>(() => engines.SwitchDaemonAsync(ContainerEngineMode.Linux));

            // The start is tried twice; the Windows engine, still running, stays the current one.
            Assert.Equal(new[] { "hyperv start", "hyperv stop", "hyperv start", "hyperv stop" }, module.Log);
            Assert.True(module.Settings.Get().UseWindowsContainers);
            Assert.Equal(ContainerEngineMode.Windows, mode.LastValue);
        }
    }
}
