/*
 * Builds the WSL 2 engine over recording fakes and checks what a start asks of them, in turn:
 * provisioning the data distro, then running the bootstrap in the main distro with its output
 * going to the log. After that come the network bridge, the proxy, daemon startup and integration.
 * The Wsl2 helper makes the long-lived bootstrap write the given lines into the stream it receives
 * and never finish, so the distro counts as running throughout. Other tests cover a start that
 * fails on a known log line, the checks for WSL and for the Windows version, and the Windows
 * containers engine's start and its feature and policy checks.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Docker.ApiServices;
using Docker.ApiServices.DaemonOpts;
using Docker.Core;
using Docker.Core.Backend;
using Docker.Core.BackendAPI;
using Docker.Core.Features;
using Docker.Engines;
using Docker.Engines.WSL2;
using Docker.ManagedProcesses;
using Xunit;

namespace Docker.Tests
{
    public class ContainerEngineTests
    {
        /// <summary>
        /// Keeps one fake per engine dependency, so a test can change answers after construction
        /// and read the calls afterwards.
        /// </summary>
        private class Wsl2
        {
            public readonly Fake<IWSL2Provisioning> Provisioning = new Fake<IWSL2Provisioning>();
            public readonly Fake<IWslCommand> Wsl = new Fake<IWslCommand>();
            public readonly Fake<IVpnKitBridge> Bridge = new Fake<IVpnKitBridge>();
            public readonly Fake<IProxyProcess> Proxy = new Fake<IProxyProcess>();
            public readonly Fake<ILifecycleClient> Lifecycle = new Fake<ILifecycleClient>();
            public readonly Fake<ILinuxkitDaemonStartup> DaemonStartup = new Fake<ILinuxkitDaemonStartup>();
            public readonly Fake<IWslIntegrationService> Integration = new Fake<IWslIntegrationService>();
            public readonly Fake<IWindowsOsInfo> Os = new Fake<IWindowsOsInfo>();
            public readonly LinuxWSL2Engine Engine;

            public Wsl2(params string[] bootstrapLog) : this(null, bootstrapLog)
            {
            }

            /// <summary>
            /// The engine's bootstrap run writes the lines given, then lasts. Without a lifecycle
            /// client, the fake one answers at once.
            /// </summary>
            public Wsl2(ILifecycleClient lifecycle, params string[] bootstrapLog)
            {
                // Property getters reach the fake as methods named get_ plus the property name, so
                // their handlers are registered under that name.
                Wsl.On("get_" + nameof(IWslCommand.WslExeAvailable), _ => true);
                Os.On("get_" + nameof(IWindowsOsInfo.CanRunWSL2), _ => true);
                Wsl.On(nameof(IWslCommand.RunLongLivedAsync), args =>
                {
                    // Lines are joined with CRLF and a final CRLF is added, so every line is
                    // complete in the stream; args[1] is the output stream the engine passes in.
                    var bytes = Encoding.UTF8.GetBytes(string.Join("\r\n", bootstrapLog) + "\r\n");
                    ((Stream)args[1]).Write(bytes, 0, bytes.Length);
                    // Nothing ever completes this task, so the bootstrap appears to keep running
                    // for the whole test.
                    return new TaskCompletionSource<int>().Task;
                });
                var configurator = new WSL2Configurator(new Fake<ICABundleProvider>().Object, new Fake<IEdition>().Object);
                // Each helper gets its own settings file in a fresh temp folder, so tests don't
                // see each other's saved settings.
                var settings = new SettingsLoader(TempPath.Create("settings.json"));
                // A start that waits for a lifecycle server that never answers ends in seconds.
                settings.SaveChanges(s => s.LifecycleTimeoutSeconds = 10);
                Engine = new LinuxWSL2Engine(Provisioning.Object, configurator, Wsl.Object, new Fake<IWslKeepAlive>().Object, Bridge.Object,
                    Proxy.Object, new Fake<IDockerCliAPIServer>().Object, lifecycle ?? Lifecycle.Object, DaemonStartup.Object, Integration.Object,
                    settings, Os.Object);
            }
        }

        [Fact]
        public async Task Wsl2StartBootsTheDistroThenTheHostSide()
        {
            var wsl2 = new Wsl2("booting the engine");

            await wsl2.Engine.DoStartAsync(CancellationToken.None);

            // The single provision call takes the data distro folder as its first argument.
            Assert.Equal(LinuxWSL2Engine.DataDistroDir, wsl2.Provisioning.Calls(nameof(IWSL2Provisioning.ProvisionAsync)).Single()[0]);
            // Only the prefix is compared, because the base image path that follows it varies.
            Assert.StartsWith("-d docker-desktop -u root -e wsl-bootstrap run --base-image ", (string)wsl2.Wsl.Calls(nameof(IWslCommand.RunLongLivedAsync)).Single()[0]);
            Assert.Contains("booting the engine", new Logger("test").AllLogs());
            Assert.Equal("docker-desktop", wsl2.Bridge.Calls(nameof(IVpnKitBridge.StartWsl)).Single()[0]);
            Assert.Equal("docker-desktop", wsl2.Proxy.Calls(nameof(IProxyProcess.StartWithWslAsync)).Single()[1]);
            // The daemon is awaited while the distro runs.
            var distroTask = (Task)wsl2.DaemonStartup.Calls(nameof(ILinuxkitDaemonStartup.StartAsync)).Single()[2];
            Assert.False(distroTask.IsCompleted);
            Assert.Single(wsl2.Integration.Calls(nameof(IWslIntegrationService.RestoreMountsAsync)));
            Assert.Single(wsl2.Integration.Calls(nameof(IWslIntegrationService.StartWithoutResync)));
        }

        [Fact]
        public async Task Wsl2StartFailsAtOnceOnAKnownErrorInTheEngineLog()
        {
            // The lifecycle server's pipe is served by the VM, which does not run here.
            var wsl2 = new Wsl2(new LifecycleClient(), "starting", "OCI runtime create failed: no such file");

            var started = DateTime.UtcNow;
            // The clock starts before the call, so the bound below covers the whole start, and the
            // known log line must end it.
            var e = await Assert.ThrowsAsync<WSL2ErrorFoundInLogsException>(() => wsl2.Engine.DoStartAsync(CancellationToken.None));
            // At once: well within the lifecycle timeout (10 s).
            Assert.InRange(DateTime.UtcNow - started, TimeSpan.Zero, TimeSpan.FromSeconds(5));

            Assert.Contains("OCI runtime create failed", e.Message);
            // The start fails before the daemon startup is ever called.
            Assert.Empty(wsl2.DaemonStartup.Calls(nameof(ILinuxkitDaemonStartup.StartAsync)));
        }

        [Fact]
        public async Task Wsl2StartNeedsWslAndARecentWindows()
        {
            var wsl2 = new Wsl2();
            wsl2.Wsl.On("get_" + nameof(IWslCommand.WslExeAvailable), _ => false);
            await Assert.ThrowsAsync<WslNotInstalledException>(() => wsl2.Engine.DoStartAsync(CancellationToken.None));
            // Stopping after a start that failed its WSL check must not terminate any distro.
            await wsl2.Engine.DoStopAsync(CancellationToken.None);
            Assert.Empty(wsl2.Provisioning.Calls(nameof(IWSL2Provisioning.TerminateDistrosAsync)));

            wsl2.Os.On("get_" + nameof(IWindowsOsInfo.CanRunWSL2), _ => false);
            // The version check is reached through the preconditions alone, and it fails before
            // anything is provisioned.
            await Assert.ThrowsAsync<WslWindowsVersionTooLowException>(() => wsl2.Engine.DoCheckPreconditionsAsync(CancellationToken.None));
            Assert.Empty(wsl2.Provisioning.Calls(nameof(IWSL2Provisioning.ProvisionAsync)));
        }

        [Fact]
        public async Task WindowsContainersRunTheUsersDaemonConfigBehindTheProxyAndCheckFeaturesAndPolicies()
        {
            var backend = new Fake<IBackendAPIClient>();
            // The user's daemon config text must reach the backend unchanged, as argument 1 of the
            // Windows containers start.
            var options = new Fake<IDaemonOptionsLoader>().On(nameof(IDaemonOptionsLoader.Get), _ => new DaemonOptions("{\"debug\":true}"));
            var proxy = new Fake<IProxyProcess>();
            var policies = new Fake<IWindowsPolicyHelper>();
            var engine = new WindowsContainersEngine(backend.Object, new SettingsLoader(TempPath.Create("settings.json")), options.Object,
                proxy.Object, policies.Object, new Fake<IEdition>().Object);

            await engine.DoStartAsync(CancellationToken.None);

            Assert.Equal("{\"debug\":true}", backend.Calls(nameof(IBackendAPIClient.StartWindowsContainersAsync)).Single()[1]);
            var proxyStart = proxy.Calls(nameof(IProxyProcess.StartWinNamedPipeAsync)).Single();
            // Argument 1 of the named pipe proxy start is the Windows engine's pipe name.
            Assert.Equal("docker_engine_windows", proxyStart[1]);
            Assert.Equal(false, proxyStart[2]);

            // One feature that exists but is not enabled makes the check throw, naming only that
            // feature.
            var features = new FeatureCheckResult { NotAvailable = new System.Collections.Generic.List<WindowsFeature>(), NotEnabled = new System.Collections.Generic.List<WindowsFeature> { Feature.Containers } };
            backend.On(nameof(IBackendAPIClient.CheckFeaturesAsync), _ => Task.FromResult(features));
            var missing = await Assert.ThrowsAsync<BackendInstallFeatureException>(() => engine.DoCheckPreconditionsAsync(CancellationToken.None));
            Assert.Equal(Feature.Containers.Name, missing.Features.Single().Name);

            // With no features missing, the policies decide; the handler reports only the
            // Application Guard key as enabled.
            features.NotEnabled.Clear();
            policies.On(nameof(IWindowsPolicyHelper.IsPolicyEnabled), args => (string)args[0] == @"Microsoft\AppHVSI");
            var policy = await Assert.ThrowsAsync<BackendConflictingPolicyException>(() => engine.DoCheckPreconditionsAsync(CancellationToken.None));
            Assert.Contains("Application Guard", policy.Policy);
        }
    }
}
