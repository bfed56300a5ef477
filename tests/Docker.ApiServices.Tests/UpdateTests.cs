/*
 * Checks the update check against a two-item appcast feed for an installed 4.0.0 of a chosen build
 * without paid support. Each Checker call builds a fresh container from a new TestModule, which
 * wipes the saved settings, plus InstalledVersion, which replaces the version and feature
 * bindings. FeedWith fills in the newer item's visibility and minimum system version. Each test
 * then varies the rollout, the installed build or the Windows build and reads the Status and the
 * offered version.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Docker.ApiServices.Update;
using Docker.Core;
using Docker.Core.Di;
using Docker.Core.Features;
using Microsoft.Win32;
using Xunit;

namespace Docker.ApiServices.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// Two releases: build 100 as 4.1.0, and build 200 as 4.2.0 with a visibility placeholder
        /// {0}, a minimumSystemVersion placeholder {1} and, besides its own highlights, highlights
        /// for users coming from 4.0.0.
        /// </summary>
        private const string Feed = @"<rss xmlns:sparkle='http://www.andymatuschak.org/xml-namespaces/sparkle'><channel>
  <item><pubDate>Mon, 01 Jan 2024</pubDate><highlights>older</highlights>
    <enclosure url='https://updates.invalid/100/installer.exe' sparkle:version='100' sparkle:shortVersionString='4.1.0'/></item>
  <item><pubDate>Mon, 01 Feb 2024</pubDate><visibility>{0}</visibility><highlights>newest</highlights><highlights-from-4-0-0>since 4.0.0</highlights-from-4-0-0>
    <sparkle:minimumSystemVersion>{1}</sparkle:minimumSystemVersion>
    <enclosure url='https://updates.invalid/200/installer.exe' sparkle:version='200' sparkle:shortVersionString='4.2.0'/></item>
</channel></rss>";

        /// <summary>
        /// The minimum version defaults to empty; for example, FeedWith(0) gives visibility 0 and
        /// no minimum.
        /// </summary>
        private static string FeedWith(int visibility, string minimumSystemVersion = "") => string.Format(Feed, visibility, minimumSystemVersion);

        /// <summary>
        /// The installed build, for a user without paid support.
        /// </summary>
        private class InstalledVersion : Module, IVersion, IFeatures
        {
            public int Major => 4;
            public int Minor => 0;
            public int Patch => 0;
            /// <summary>
            /// Settable, so each test picks the installed build that the feed is compared against.
            /// </summary>
            public int BuildNumber { get; set; }
            public string Informational => "4.0.0";
            public OsVersion OsVersion => null;
            public bool IsLocalBuild() => false;
            public bool HasPaidSupport() => false;
            public void Update(Dictionary<string, Feature> newFeatures) { }

            protected override void Configure()
            {
                Bind<IVersion>(this);
                Bind<IFeatures>(this);
            }
        }

        private static CheckForUpdates Checker(int installedBuild)
        {
            // A new TestModule per call wipes HOME, so a test that calls Checker several times
            // starts each check from fresh settings.
            return new Singletons(new TestModule(), new InstalledVersion { BuildNumber = installedBuild }).Get<CheckForUpdates>();
        }

        [Fact]
        public async Task The_newest_build_in_full_rollout_is_offered_with_the_highlights_for_the_installed_version()
        {
            // With installed build 100 and visibility 100, build 200 is offered, and its
            // highlights come from the item written for 4.0.0, the installed version, rather than
            // the plain ones.
            var update = await Checker(100).UpdateAsync(FeedWith(100), true, new UpdateOptions());

            Assert.Equal(Status.UpdateAvailable, update.Status);
            Assert.Equal(("4.2.0", "200", "Mon, 01 Feb 2024", "since 4.0.0"), (update.Version, update.Build, update.Date, update.Highlights));
            // Finding an update also saves a non-zero time for it in the settings.
            Assert.NotEqual(0, new SettingsLoader().Get().UpdateAvailableTime);
        }

        [Fact]
        public async Task Users_outside_a_partial_rollout_get_the_previous_build_and_an_installed_build_is_up_to_date()
        {
            // Visibility 0 keeps build 200 from this user, so the older item, build 100 as 4.1.0,
            // is offered to installed build 50.
            var update = await Checker(50).UpdateAsync(FeedWith(0), false, new UpdateOptions());
            Assert.Equal(("4.1.0", "100"), (update.Version, update.Build));

            // Installed build 200 matches the newest item, so nothing is offered unless
            // DisableVersionCheck is set, as in the next call.
            var upToDate = await Checker(200).UpdateAsync(FeedWith(100), false, new UpdateOptions());
            Assert.Equal(Status.UpToDate, upToDate.Status);
            var forced = await Checker(200).UpdateAsync(FeedWith(100), false, new UpdateOptions { DisableVersionCheck = true });
            Assert.Equal(Status.UpdateAvailable, forced.Status);
        }

        [Fact]
        public async Task An_update_needing_a_newer_windows_build_is_refused()
        {
            // The Windows build is read from the registry (emulated under Mono).
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                // Set only when missing, so a registry that already holds a build keeps it.
                if (key.GetValue("CurrentBuild") == null)
                {
                    key.SetValue("CurrentBuild", "19045");
                }
            }
            var build = int.Parse(new WindowsOsInfo().BuildNumber);

            // With build 19045, for example, a feed asking for 10.0.19046 is refused, while
            // 10.0.19045, equal to the running build, is offered.
            var refused = await Checker(100).UpdateAsync(FeedWith(100, "10.0." + (build + 1)), true, new UpdateOptions());
            Assert.Equal(Status.OsNotSupported, refused.Status);
            var offered = await Checker(100).UpdateAsync(FeedWith(100, "10.0." + build), true, new UpdateOptions());
            Assert.Equal(Status.UpdateAvailable, offered.Status);
        }
    }
}
