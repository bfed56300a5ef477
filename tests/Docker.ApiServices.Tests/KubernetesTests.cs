/*
 * Drives the Kubernetes state and settings services through the test container. It checks what
 * they write to the saved settings, the CLI options and the state notifications. The first test
 * follows one state object through enabling, storing a status and choosing the orchestrator. The
 * second sets an admin lock on the cluster's enabled flag and checks that a change including that
 * flag is refused whole.
 */
using Docker.ApiServices.Kubernetes;
using Docker.ApiServices.Services;
using Docker.Core;
using Docker.Core.Cli;
using Newtonsoft.Json;
using Xunit;

namespace Docker.ApiServices.Tests
{
    public class KubernetesTests
    {
        [Fact]
        public void Switching_the_cluster_on_and_storing_its_status_reach_the_settings_and_the_application()
        {
            var container = new TestModule().Container();
            // Resolved only so that the notifier exists before the state changes; the result is
            // not kept.
            container.Get<KubernetesStateNotifier>();
            var notifications = container.Get<Mediator<KubernetesStateNotification>>();
            var state = container.Get<IKubernetesState>();

            state.ChangeState(true);
            Assert.True(new SettingsLoader().Get().KubernetesEnabled);
            Assert.True(notifications.LastValue.Enabled);

            // ByCode must give the very Running object, since Assert.Same compares references; a
            // null code gives Stopped the same way.
            state.StoreCurrentState(KubernetesStatus.ByCode("running"));
            Assert.Same(KubernetesStatus.Running, state.GetCurrentStoredState());
            Assert.Equal("running", notifications.LastValue.State);
            // Storing a status also marks the initial install as done in the settings.
            Assert.True(new SettingsLoader().Get().KubernetesInitialInstallPerformed);

            state.UpdateDockerConfigOrchestrator("kubernetes");
            Assert.Equal("kubernetes", container.Get<ICliOptionsLoader>().Get().StackOrchestrator);
            Assert.Same(KubernetesStatus.Stopped, KubernetesStatus.ByCode(null));
        }

        [Fact]
        public void A_change_to_a_locked_cluster_setting_is_refused_and_nothing_is_saved()
        {
            var module = new TestModule();
            // Locks kubernetes.enabled at false; ShowSystemContainers has no lock.
            module.Enterprise = JsonConvert.DeserializeObject<EnterpriseConfigurationFile>("{\"kubernetes\":{\"enabled\":{\"value\":false,\"locked\":true}}}");
            var service = module.Container().Get<IKubernetesSettingsService>();
            var settings = service.GetSettings();
            settings.Enabled = true;
            settings.ShowSystemContainers = true;

            // Enabled breaks the lock, so the whole change is refused: only the locked key is
            // listed, and the unlocked ShowSystemContainers change is not saved either.
            var refused = Assert.Throws<SettingsLockedException>(() => service.SetSettings(settings));

            Assert.Equal(new[] { "Kubernetes/Enabled" }, refused.LockedChanges);
            Assert.True(service.GetLocks().Enabled);
            Assert.False(new SettingsLoader().Get().ShowKubernetesSystemContainers);
        }
    }
}
