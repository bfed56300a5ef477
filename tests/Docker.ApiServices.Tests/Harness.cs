/*
 * Builds the environment that the other test files share. TestModule binds test doubles for the
 * engines, the tray, the WSL prompt and the admin configuration, and it wipes the run's HOME
 * folder when constructed. RecordingEngines logs each engine call by name, and Collector takes in
 * the analytics HTTP requests on loopback port 8084. Tests construct a TestModule, optionally set
 * Enterprise, and then call Container to resolve services. Every TestModule deletes the same
 * folder and every Collector takes the same port, so the tests run one at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Docker.ApiServices.Notifications;
using Docker.ApiServices.StateMachines;
using Docker.ApiServices.UserPrompts;
using Docker.Core;
using Docker.Core.Di;
using Xunit;

// The tests share the user folders of the run (test.runsettings points HOME at a temporary one).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Docker.ApiServices.Tests
{
    /// <summary>
    /// The container as the application builds it, with what only the GUI provides (the engines,
    /// the tray, the WSL prompt) replaced, an optional admin configuration, and fresh user folders.
    /// </summary>
    internal class TestModule : Module
    {
        /// <summary>
        /// Public so that tests can read Calls after the code under test has driven the engines.
        /// </summary>
        public readonly RecordingEngines Engines = new RecordingEngines();
        /// <summary>
        /// The bound loader reads this field on each Get rather than at binding, so a test may set
        /// it after construction and before resolving; when it is left null, the loader returns
        /// null.
        /// </summary>
        public EnterpriseConfigurationFile Enterprise;

        public TestModule()
        {
            var home = Environment.GetEnvironmentVariable("HOME");
            // Guards the recursive delete below: the test stops before it can touch a HOME outside
            // the temporary tree.
            Assert.StartsWith("/tmp/apiservices-tests", home);
            if (Directory.Exists(home))
            {
                // Each TestModule starts from an empty folder, so a second TestModule in one test
                // also wipes the settings the first one saved.
                Directory.Delete(home, true);
            }
            // Every test therefore starts with tracking off and the data folder at HOME/vm.
            new SettingsLoader().SaveChanges(s => { s.AnalyticsEnabled = false; s.DataFolder = Path.Combine(home, "vm"); });
        }

        /// <summary>
        /// Each call builds a new Singletons from this module, so two calls give two separate sets
        /// of services.
        /// </summary>
        public Singletons Container() => new Singletons(this);

        protected override void Configure()
        {
            // Binds the existing object, so the services call the same RecordingEngines whose
            // Calls the tests read.
            Bind<IEngines>(Engines);
            Bind<ISystrayNotifications>(new NoOpSystrayNotifications());
            Bind<IWSLIntegrationPrompt>(new NoWslPrompt());
            Bind<IEnterpriseConfigurationFileLoader>(new FixedEnterpriseConfiguration(this));
        }

        private class FixedEnterpriseConfiguration : IEnterpriseConfigurationFileLoader
        {
            private readonly TestModule _module;
            public FixedEnterpriseConfiguration(TestModule module) => _module = module;
            public EnterpriseConfigurationFile Get() => _module.Enterprise;
        }

        private class NoWslPrompt : IWSLIntegrationPrompt
        {
            public void Show(IElectronWindows electronWindows) { }
            public void ShowWslDistroAbruptlyStopped() { }
            /// <summary>
            /// Answers false without showing anything.
            /// </summary>
            public Task<bool> ShowProxyShutdownToastAsync(int exitCode, string distroName) => Task.FromResult(false);
        }
    }

    internal class RecordingEngines : IEngines
    {
        /// <summary>
        /// Holds names in call order; each method only records and returns a completed task, so
        /// awaiting it never waits.
        /// </summary>
        public readonly List<string> Calls = new List<string>();
        public Task StartAsync() { Calls.Add("start"); return Task.CompletedTask; }
        public Task StopAsync(bool allEngines = false) { Calls.Add("stop"); return Task.CompletedTask; }
        public Task ResetToDefaultAsync() { Calls.Add("reset"); return Task.CompletedTask; }
        public Task StopAndDestroyAsync(ContainerEngineMode mode, bool keepDisk) { Calls.Add("destroy"); return Task.CompletedTask; }
        /// <summary>
        /// The two labels tell a restart with previous settings apart from one without.
        /// </summary>
        public Task RestartAsync(Settings previous = null) { Calls.Add(previous == null ? "restart" : "restart with previous"); return Task.CompletedTask; }
        public Task ApplyAndRestartAsync(Action<Settings> changes = null) { Calls.Add("apply"); return Task.CompletedTask; }
        public Task SwitchDaemonAsync(ContainerEngineMode? mode) { Calls.Add("switch"); return Task.CompletedTask; }
        public Task RemoveDataAsync(bool removeHyperVData, bool removeWSL2Data, bool removeWindowsContainersData) { Calls.Add("remove"); return Task.CompletedTask; }
    }

    /// <summary>
    /// The analytics collector on this machine that RedirectOn8084 sends to: keeps each request's
    /// path, authorization and body.
    /// </summary>
    internal sealed class Collector : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// The listening loop fills this collection and Next drains it; its default backing store
        /// is a queue, so requests come out in arrival order.
        /// </summary>
        public readonly BlockingCollection<(string Path, string Authorization, string Body)> Requests = new BlockingCollection<(string, string, string)>();

        public Collector()
        {
            // Listens only on the loopback address at port 8084, and holds the port until Dispose.
            _listener.Prefixes.Add("http://127.0.0.1:8084/");
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    using (var reader = new StreamReader(context.Request.InputStream))
                    {
                        // The body is read whole before the response is closed; a request without
                        // an Authorization header records null.
                        Requests.Add((context.Request.Url.AbsolutePath, context.Request.Headers["Authorization"], reader.ReadToEnd()));
                    }
                    // Closing answers the sender with the default status, so its request
                    // completes.
                    context.Response.Close();
                }
            });
        }

        public (string Path, string Authorization, string Body) Next()
        {
            // Waits up to ten seconds for the next request; if none arrives, the test fails with
            // this message instead of getting a default value.
            Assert.True(Requests.TryTake(out var request, TimeSpan.FromSeconds(10)), "no request reached the collector");
            return request;
        }

        /// <summary>
        /// Closing ends IsListening, which stops the loop and frees the port for the next test's
        /// Collector.
        /// </summary>
        public void Dispose() => _listener.Close();
    }
}
