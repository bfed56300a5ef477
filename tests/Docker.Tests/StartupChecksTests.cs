/*
 * Tests for the startup checks: the licence checkers, the version pack check, the settings
 * migration and the wait for the daemon. Each test builds its own fakes. On scripts what a member
 * returns, and Calls returns the argument arrays of the recorded calls, so a test can check both
 * what the code answered and what it asked. No state is shared between tests, so they can run in
 * any order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Docker.ApiServices;
using Docker.ApiServices.Licensing;
using Docker.ApiServices.Services;
using Docker.ApiServices.VersionPacks;
using Docker.Core;
using Docker.Core.Licensing;
using Docker.Core.Migration;
using Docker.Core.VersionPacks;
using Docker.Engines;
using Xunit;

namespace Docker.Tests
{
    /// <summary>
    /// The checks the program runs before it starts the engines, and the wait for the daemon.
    /// </summary>
    public class StartupChecksTests
    {
        [Fact]
        public void ARefusedLicenceEndsTheCheckUnattendedOrWhenTheUserQuits()
        {
            // The real loader: no licence checker runs here, so every file is refused.
            var loader = new LicenseFileLoader(new Enterprise(new Fake<IEdition>().On(nameof(IEdition.IsEnterprise), _ => true).Object));
            // Every request for a new licence path returns "picked.lic", a file the loader also
            // refuses.
            var ui = new Fake<ILicenseCheckingUserInterface>()
                .On(nameof(ILicenseCheckingUserInterface.GetNewLicenseFilePath), _ => "picked.lic");
            // Answers the invalid-licence dialog in order: Browse first, which leads to asking for
            // a new path, then Quit. Dequeue throws if the dialog is shown a third time, so an
            // extra prompt would fail the test.
            var actions = new Queue<InvalidLicenseDialogAction>(new[] { InvalidLicenseDialogAction.Browse, InvalidLicenseDialogAction.Quit });
            ui.On(nameof(ILicenseCheckingUserInterface.PromptForInvalidLicenseAction), _ => actions.Dequeue());
            var checker = new GuiLicenseChecker(ui.Object, loader);

            // With the flag set to true, a refused file makes the check return null without
            // showing the dialog at all.
            Assert.Null(checker.CheckEnterpriseLicense("given.lic", true));
            Assert.Empty(ui.Calls(nameof(ILicenseCheckingUserInterface.PromptForInvalidLicenseAction)));

            // With false, the dialog shows the error for given.lic, Browse leads to picked.lic,
            // which is also refused, and Quit ends the check with null, giving exactly two
            // prompts.
            Assert.Null(checker.CheckEnterpriseLicense("given.lic", false));
            Assert.Equal(new[] { "License file given.lic not found", "License file picked.lic not found" },
                ui.Calls(nameof(ILicenseCheckingUserInterface.PromptForInvalidLicenseAction)).Select(args => (string)args[0]));
            // No licence file was accepted, so none is copied.
            Assert.Empty(ui.Calls(nameof(ILicenseCheckingUserInterface.CopyUserLicenceFile)));
        }

        [Fact]
        public void TheLicenceInUseIsReportedOnceExpiredAndWhenItsFileIsRefused()
        {
            // The store's License property is faked through its getter's name, "get_License".
            var store = new Fake<ILicenseStore>();
            var loader = new LicenseFileLoader(new Enterprise(new Fake<IEdition>().Object));
            var handler = new Fake<ILicenseErrorHandler>();
            var checker = new LicenseExpiryChecker(store.Object, loader, handler.Object);
            // Expired a day ago, so every Check sees an expired licence.
            var license = new License { Expiration = DateTimeOffset.Now.AddDays(-1) };
            store.On("get_" + nameof(ILicenseStore.License), _ => license);

            // Two checks of the same expired licence must report it only once.
            checker.Check();
            checker.Check();
            Assert.Same(license, handler.Calls(nameof(ILicenseErrorHandler.OnExpired)).Single()[0]);

            // With a path set, the loader reads that path and refuses it, so OnInvalid gets the
            // path and the loader's message exactly once.
            license.Path = "license.json";
            checker.Check();
            Assert.Equal(new object[] { "license.json", "License file license.json not found" }, handler.Calls(nameof(ILicenseErrorHandler.OnInvalid)).Single());
        }

        [Fact]
        public void EnterpriseVersionPacksMustHaveTheFormatOfThisBuild()
        {
            // Only an enterprise edition gets the format check; the last assertion shows the other
            // case.
            var enterprise = new Fake<IEdition>().On(nameof(IEdition.IsEnterprise), _ => true);
            var packs = new List<VersionPack>();
            var helper = new Fake<IVersionPacksHelper>().On(nameof(IVersionPacksHelper.ListVersionPacks), _ => packs);
            var checker = new VersionPacksChecker(enterprise.Object, helper.Object);

            // An empty pack list is reported as an error on its own.
            Assert.Equal("No version pack found. Please contact your administrator.", checker.CheckVersionPacks());

            // Formats 1, 2 and 0: format 1 passes, 2 is reported as not supported and 0 as too
            // old, which fixes this build's format at 1.
            packs.AddRange(new[] { 1, 2, 0 }.Select(format => new VersionPack
            {
                Manifest = new VersionPackManifest { Label = "pack " + format, FormatVersion = format }
            }));
            // The errors are joined with CRLF, one line per bad pack, in the order the helper
            // lists the packs.
            var errors = checker.CheckVersionPacks().Split(new[] { "\r\n" }, StringSplitOptions.None);

            Assert.Equal(2, errors.Length);
            Assert.StartsWith("Version pack 'pack 2' (format version 2) is not supported.", errors[0]);
            Assert.StartsWith("Version pack 'pack 0' (format version 0) is too old.", errors[1]);
            // A default fake edition gets an empty string even for the same bad packs.
            Assert.Equal("", new VersionPacksChecker(new Fake<IEdition>().Object, helper.Object).CheckVersionPacks());
        }

        [Fact]
        public async Task MigrationRunsTheStepsAboveTheFileVersionInOrderAndStopsAtAFailure()
        {
            var file = TempPath.Create("settings.json");
            var utils = new MigrationUtils();
            utils.SaveSettings(file, new Settings { SettingsVersion = 4 });
            var done = new List<int>();
            // Builds a migration to the given version that records its run and then either
            // completes or throws. The throw happens synchronously inside MigrateAsync rather than
            // through a faulted task.
            Fake<ISettingsMigration> Step(int version, Exception failure = null) => new Fake<ISettingsMigration>()
                .On(nameof(ISettingsMigration.ToVersion), _ => version)
                .On(nameof(ISettingsMigration.MigrateAsync), _ =>
                {
                    done.Add(version);
                    return failure == null ? Task.CompletedTask : throw failure;
                });

            // The file is at version 4, so the step to 3 is skipped and only the step to 5 runs,
            // after which the file is saved at version 5.
            await new AppMigrator(file, null, utils, new List<ISettingsMigration> { Step(3).Object, Step(5).Object }).MigrateAsync();
            Assert.Equal(new[] { 5 }, done);
            Assert.Equal(5, utils.LoadSettings<Settings>(file).SettingsVersion);

            // Starting from version 2, the step to 3 fails with an IOException. The exception
            // reaches the caller and the step to 5 never runs.
            utils.SaveSettings(file, new Settings { SettingsVersion = 2 });
            done.Clear();
            var steps = new List<ISettingsMigration> { Step(3, new IOException("locked")).Object, Step(5).Object };
            await Assert.ThrowsAsync<IOException>(() => new AppMigrator(file, null, utils, steps).MigrateAsync());
            Assert.Equal(new[] { 3 }, done);
        }

        [Fact]
        public async Task TheDaemonIsAwaitedOnceTheEngineSaysItStarted()
        {
            var status = new Mediator<DaemonStatusReceivedFromLinux>();
            // The start raises Running on another task, so the status arrives while StartAsync is
            // already waiting.
            var lifecycle = new Fake<ILifecycleClient>().On(nameof(ILifecycleClient.DockerStartAsync), _ =>
                Task.Run(() => status.Raise(new DaemonStatusReceivedFromLinux(ContainerEngineStatus.Running))));
            var pings = 0;
            // The first ping fails and the second answers "[]". Reaching two pings shows the
            // checker retries until the daemon responds.
            var daemon = new Fake<IDockerDaemonClient>().On(nameof(IDockerDaemonClient.GetAsync), _ =>
                ++pings < 2 ? Task.FromException<string>(new IOException("not yet")) : Task.FromResult("[]"));
            var startup = new LinuxkitDaemonStartup(status, lifecycle.Object, new DockerDaemonChecker(daemon.Object, TimeSpan.FromSeconds(10)));

            await startup.StartAsync(TimeSpan.FromSeconds(10), CancellationToken.None);
            Assert.Equal(2, pings);

            // A distro that ends first ends the wait.
            lifecycle.On(nameof(ILifecycleClient.DockerStartAsync), _ => Task.CompletedTask);
            // This start raises no status, so only the completed task passed as the third argument
            // can end the wait.
            await Assert.ThrowsAsync<InvalidOperationException>(() => startup.StartAsync(TimeSpan.FromSeconds(10), CancellationToken.None, Task.CompletedTask));

            // A cancel ends the wait for a status that doesn't come, well before the timeout.
            using (var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(200)))
            {
                // ThrowsAnyAsync also accepts TaskCanceledException, which derives from
                // OperationCanceledException.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => startup.StartAsync(TimeSpan.FromSeconds(30), cancel.Token));
            }
        }
    }
}
