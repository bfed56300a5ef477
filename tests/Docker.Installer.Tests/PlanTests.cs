using System.Linq;
using System.Runtime.InteropServices;
using Docker.Core;
using Microsoft.Win32;
using Xunit;
using Version = Docker.Core.Version;

namespace Docker.Installer.Tests
{
    [Collection("installer")]
    public class PlanTests
    {
        private static InstallerSettings Settings(params string[] flags) =>
            InstallerSettings.FromArgs(new[] { "install", "-package", "p.zip" }.Concat(flags).ToList());

        [Fact]
        public void PerMachinePlanSetsUpTheMachine()
        {
            var plan = new AdminManifestBuilder(new Version()).Build(Settings("--backend=wsl-2"));

            Assert.Single(plan.Actions.OfType<CreateGroupAction>());
            Assert.Single(plan.Actions.OfType<AddToGroupAction>());
            Assert.Equal("com.docker.service", plan.Actions.OfType<ServiceAction>().Single().Name);
            // Only the feature step of the chosen backend starts enabled.
            var features = plan.Actions.OfType<EnableFeaturesAction>().ToList();
            Assert.Equal(new[] { "wsl-2" }, features.Where(f => f.Enabled).Select(f => f.BackendMode).ToArray());
            Assert.Same(Registry.LocalMachine, plan.Actions.OfType<PathAction>().Single().HK);
            Assert.Equal("-i", plan.Actions.OfType<ExecAction>().Single().Arguments);
            Assert.Equal("-k -u", ((ExecAction)plan.BeforeUninstallActions.Single()).Arguments);
            Assert.Equal(new[] { "OsVersionPreRequisite", "ServicePreRequisite", "ServicePreRequisite" },
                plan.PreRequisites.Select(p => p.GetType().Name).ToArray());
            Assert.False(plan.IsPatch);
            Assert.Equal(ExistingInstallation.DefaultRegistryKey, plan.RegistryKey);
        }

        [Fact]
        public void PerUserPlanStaysInTheUserProfile()
        {
            var plan = new PerUserManifestBuilder(new Version()).Build(Settings("--user", "--registry-key=Mine"));

            Assert.DoesNotContain(plan.Actions, a => a is ServiceAction || a is CreateGroupAction || a is EnableFeaturesAction);
            Assert.Same(Registry.CurrentUser, plan.Actions.OfType<PathAction>().Single().HK);
            Assert.Equal("--user -i", plan.Actions.OfType<ExecAction>().Single().Arguments);
            Assert.Equal("--user -k -p", ((ExecAction)plan.BeforeUpdateActions.Single()).Arguments);
            Assert.IsType<WindowsFeaturePreRequisite>(plan.PreRequisites.Last());
            Assert.Equal("Mine", plan.RegistryKey);

            // Store installs skip the feature prerequisite.
            var store = new PerUserManifestBuilder(new Version()).Build(Settings("--user", "--msstore"));
            Assert.IsType<Core.UpdateDownloader.OsVersionPreRequisite>(store.PreRequisites.Single());
        }

        [Fact]
        public void ArmHasNoDockerVmmStepAndAPatchNeedsItsSourceVersion()
        {
            var arm = InstallActions.Build(Settings(), "2", "2.0", perUser: false, Architecture.Arm64);
            Assert.DoesNotContain(arm.Actions.OfType<EnableFeaturesAction>(), f => f.BackendMode == "docker-vmm");

            Assert.True(InstallActions.Build(Settings("--from-version=1"), "2", "2.0", false, Architecture.X64).IsPatch);
            Assert.False(InstallActions.Build(Settings("--from-version=1", "--prepared-install"), "2", "2.0", false, Architecture.X64).IsPatch);
        }
    }
}
