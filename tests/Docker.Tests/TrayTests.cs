/*
 * Tests the system tray on Windows Forms. The Display fixture makes sure an X display exists for
 * the whole class. The tests drive Systray through SystrayNotifications, EngineStateListener and
 * SystrayDynamicItemGroup. Each status assertion follows Application.DoEvents, so updates queued
 * on the form thread are handled first. Each test ends with Exit and DoEvents so the next test
 * starts with a fresh tray.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Docker.ApiServices.Analytics;
using Docker.ApiServices.DaemonOpts;
using Docker.ApiServices.EngineStatus;
using Docker.ApiServices.Notifications;
using Docker.ApiServices.StateMachines;
using Docker.Core;
using Docker.Core.Di;
using Docker.Notifications;
using Docker.Systray;
using Xunit;

namespace Docker.Tests
{
    /// <summary>
    /// Windows Forms needs an X display here: a virtual one is started when none is set.
    /// </summary>
    public sealed class Display : IDisposable
    {
        /// <summary>
        /// Null when a display already existed, so Dispose only stops a server this fixture
        /// started.
        /// </summary>
        private readonly Process _xvfb;

        public Display()
        {
            // An existing display is used as it is and is not touched.
            if (Environment.GetEnvironmentVariable("DISPLAY") != null)
            {
                return;
            }

            // Xvfb picks a free display and writes its number once it is ready.
            _xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp") { UseShellExecute = false, RedirectStandardOutput = true });
            // ReadLine blocks until Xvfb writes its display number to stdout, which is fd 1.
            // Setting the variable for the whole process lets every form created later in the
            // tests find the display.
            Environment.SetEnvironmentVariable("DISPLAY", ":" + _xvfb.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            // Waiting after Kill ensures the server has gone before the test run ends.
            _xvfb?.Kill();
            _xvfb?.WaitForExit();
        }
    }

    /// <summary>
    /// xUnit creates a single Display before the first test of this class and disposes it after the
    /// last.
    /// </summary>
    public class TrayTests : IClassFixture<Display>
    {
        [Fact]
        public void AHeldNotificationKeepsTheStatusLineUntilReleased()
        {
            var systray = new Systray.Systray(new Mediator<ThemeChanged>(), new Singletons());
            var notifications = new SystrayNotifications(systray);

            // While the hold is alive, the later "running" notification must not move the status
            // off Starting.
            var hold = notifications.NotifyAndHold("Docker Desktop is switching...", "This may take some time", NotificationLevel.Info);
            notifications.Notify("Docker Desktop is running", isWaiting: false);
            Application.DoEvents();
            Assert.Equal(Status.Starting, systray.Status);

            // Disposing a second time must not throw. Once released, the status becomes Running,
            // the last state notified during the hold.
            hold.Dispose();
            hold.Dispose();
            Application.DoEvents();
            Assert.Equal(Status.Running, systray.Status);

            // After an error, a plain status text does not replace Error; only the later Notify
            // call with these flags moves the tray to Stopped.
            notifications.NotifyError(new InvalidOperationException("no VM"), "Failed to restart");
            notifications.SetStatus("Docker Desktop is stopping", null);
            Application.DoEvents();
            Assert.Equal(Status.Error, systray.Status);
            notifications.Notify("Docker has stopped", "", NotificationLevel.Info, false, true);
            Application.DoEvents();
            Assert.Equal(Status.Stopped, systray.Status);
            systray.Exit();
            Application.DoEvents();
        }

        [Fact]
        public void TheTrayShowsRunningOnceAnEngineHasStarted()
        {
            var systray = new Systray.Systray(new Mediator<ThemeChanged>(), new Singletons());
            // Only the notifications are real; every other dependency is a fake or null.
            var listener = new EngineStateListener(new Fake<IEngineStateHandler>().Object, new SystrayNotifications(systray),
                new Fake<IAnalytics>().Object, new Fake<IBackendExceptionReplier>().Object, new Fake<IBackendInstallFeatureExceptionReplier>().Object,
                new Fake<IWslChecksExceptionReplier>().Object, new Fake<IEnterpriseConfigurationFileLoader>().Object,
                new Fake<IDaemonOptionsLoader>().Object, new Fake<IDailyHeartbeat>().Object, null);
            // Post hands each state to the WPF dispatcher, or to a task where there is none; Mono can't
            // compile Post, which names WPF, so the sink hands the states to the handler Post calls.
            var handle = typeof(EngineStateListener).GetMethod("OnEngineStateChange", BindingFlags.NonPublic | BindingFlags.Instance);
            // Post forwards its arguments unchanged to the listener's private handler.
            var sink = new Fake<IEngineStateChangeSink>().On(nameof(IEngineStateChangeSink.Post), args => handle.Invoke(listener, args));

            // The engine starts off the tray's thread, whose queue gets the tray's updates.
            Task.Run(() => new EngineStateMachine(new Fake<IContainerEngine>().Object, sink.Object).StartAsync()).Wait();
            Application.DoEvents();
            Assert.Equal(Status.Running, systray.Status);
            systray.Exit();
            Application.DoEvents();
        }

        [Fact]
        public void ADynamicGroupInsertsAtItsPlaceAndClearsOnlyItsItems()
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add("first");
            // The group is created while "first" is the last item, and it keeps that position:
            // items added later go between "first" and "last".
            var group = new SystrayDynamicItemGroup(menu.Items);
            menu.Items.Add("last");

            var clicked = false;
            // AddItem returns the menu item, and PerformClick runs its action synchronously, so
            // clicked is already true at the assertion below.
            group.AddItem("one", () => clicked = true).PerformClick();
            group.AddItem("two");
            Assert.Equal(new[] { "first", "one", "two", "last" }, menu.Items.Cast<ToolStripItem>().Select(i => i.Text));
            Assert.True(clicked);

            // An action that throws is wrapped in a DockerException whose message is "Failed
            // executing <item text>: <inner message>".
            group.AddItem("broken", () => throw new InvalidOperationException("no engine"));
            // Index 3 is "broken", after "first", "one" and "two".
            var e = Assert.Throws<DockerException>(() => ((ToolStripMenuItem)menu.Items[3]).PerformClick());
            Assert.Equal("Failed executing broken: no engine", e.Message);

            // Clear removes only the three items the group added.
            group.Clear();
            Assert.Equal(new[] { "first", "last" }, menu.Items.Cast<ToolStripItem>().Select(i => i.Text));
        }
    }
}
