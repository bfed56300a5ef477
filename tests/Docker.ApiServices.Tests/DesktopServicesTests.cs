/*
 * Exercises three desktop services through the test container: the version packs, the login
 * username check and the wait for the lifecycle server. The version pack test hands the module's
 * RecordingEngines to the helper, so the restart that enabling causes can be checked by the names
 * it records. The other two tests need no engine.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Docker.ApiServices.Registries;
using Docker.ApiServices.VersionPacks;
using Docker.Core;
using Xunit;

namespace Docker.ApiServices.Tests
{
    public class DesktopServicesTests
    {
        [Fact]
        public async Task The_shipped_version_pack_is_listed_and_enabling_it_restarts_the_engines()
        {
            var module = new TestModule();
            var helper = module.Container().Get<VersionPacksHelper>();
            // The engines are set by hand after the helper is built; the recorder then shows which
            // engine calls enabling makes.
            helper.SetEngines(module.Engines);

            var pack = Assert.Single(helper.ListVersionPacks());
            Assert.Equal("pack-1", pack.Manifest.Name);
            Assert.False(pack.Activated);
            // An unknown pack name fails before any engine call, which the empty Calls list
            // confirms.
            await Assert.ThrowsAsync<DockerException>(() => helper.EnableVersionPackAsync("pack-2"));
            Assert.Empty(module.Engines.Calls);

            await helper.EnableVersionPackAsync("pack-1");

            Assert.Equal("pack-1", new SettingsLoader().Get().VersionPack);
            Assert.Equal("pack-1", helper.GetEnabledVersionPack().Manifest.Name);
            // Enabling saves the pack in the settings, makes it the enabled pack and restarts the
            // engines as a stop followed by a start.
            Assert.Equal(new[] { "stop", "start" }, module.Engines.Calls);
        }

        [Fact]
        public void The_login_window_refuses_an_email_address_or_nothing_as_username()
        {
            var validator = new TestModule().Container().Get<IUsernameValidator>();

            // A non-null result is the error; null means the name is accepted.
            Assert.NotNull(validator.UsernameError("someone@example.com"));
            Assert.NotNull(validator.UsernameError(""));
            Assert.Null(validator.UsernameError("someone"));
        }

        [Fact]
        public async Task Waiting_for_a_lifecycle_server_that_never_answers_fails_at_the_timeout()
        {
            // Nothing answers, so the one-second wait must end in LifecycleServerException rather
            // than hang.
            await Assert.ThrowsAsync<LifecycleServerException>(() =>
                new LifecycleClient().WaitForServerUpAsync(TimeSpan.FromSeconds(1), CancellationToken.None));
        }
    }
}
