using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Docker.Core;
using Microsoft.Win32;
using Xunit;
using Version = Docker.Core.Version;

namespace Docker.Installer.Tests
{
    [Collection("installer")]
    public class UpdateTests
    {
        private static InstallWorkflow Workflow(string installPath, RegistryKey hive, ExistingInstallation existing = null) =>
            new InstallWorkflow("p.zip", new NoAnalytics(), installPath, hive, existing,
                InstallerSettings.FromArgs(new[] { "install", "-package", "p.zip", "--registry-key=InstallerTests" }),
                new EmptyPlan(), new Version(), null);

        [Fact]
        public void AnInterruptedUpdateIsRolledBackFromItsState()
        {
            var dir = InstallerHost.TempDir();
            var live = Path.Combine(dir, "app");
            Directory.CreateDirectory(Path.Combine(live, "resources"));
            File.WriteAllText(Path.Combine(live, "resources", "new.txt"), "new");
            Directory.CreateDirectory(Path.Combine(live + ".backup", "resources"));
            File.WriteAllText(Path.Combine(live + ".backup", "resources", "old.txt"), "old");
            // The old version, installed for the current user, whose update was killed during activation; the
            // retry's package is gone, so the retry fails right after the recovery.
            var settings = InstallerSettings.FromArgs(new[] { "install", "-package", Path.Combine(dir, "missing.zip"), "--user",
                "--quiet", "--disable-version-check", "--registry-key=InstallerTests" });
            RegisterProductStep.Register(live, new EmptyPlan().Build(settings), Registry.CurrentUser, settings);
            UpdateStateFile.Write(new UpdateState { Phase = UpdatePhase.Activation, StagingPath = live + ".staging", BackupPath = live + ".backup" }, null);

            Assert.Equal(ExitCodes.Failed, Installs.PerUserInstall(settings, new NoAnalytics(), new EmptyPlan(), ExistingInstallation.FromRegistry(settings)));
            Assert.Equal(new[] { "old.txt" }, Array.ConvertAll(Directory.GetFiles(Path.Combine(live, "resources")), Path.GetFileName));
            Assert.False(Directory.Exists(live + ".backup") || Directory.Exists(live + ".staging"));
            // What is left is the retry's own failure, which the next run does not recover.
            Assert.True(UpdateStateFile.Read(null).Failed);
            UpdateStateFile.Delete(null);
            RegisterProductStep.Unregister(new EmptyPlan().Build(settings), Registry.CurrentUser);
        }

        [Theory]
        [InlineData(UpdatePhase.Staging, false, false)]
        [InlineData(UpdatePhase.Validation, false, true)]
        [InlineData(UpdatePhase.Validation, true, false)]
        public void OnlyTheMiddlePhasesOfALiveUpdateNeedRecovery(UpdatePhase phase, bool failed, bool expected)
        {
            Assert.Equal(expected, InstallWorkflow.NeedsRecovery(new UpdateState { Phase = phase, Failed = failed }));
        }

        [Fact]
        public async Task SettingsFilesAreRestoredOnRollback()
        {
            var dir = InstallerHost.TempDir();
            var existingFile = Path.Combine(dir, "install-settings.json");
            var newFile = Path.Combine(dir, "registry.json");
            File.WriteAllText(existingFile, "{\"before\": true}");
            var workflow = Workflow(Path.Combine(dir, "app"), Registry.CurrentUser);

            workflow.WriteSettingsFile(existingFile, "{\"first\": 1}");
            workflow.WriteSettingsFile(existingFile, "{\"second\": 2}");
            workflow.WriteSettingsFile(newFile, "{\"allowedOrgs\": [\"org\"]}");
            Assert.Equal("{\"second\": 2}", File.ReadAllText(existingFile));

            // A fresh install has nothing to restore: Rollback reports false but still puts the files back.
            Assert.False(await workflow.Rollback());
            Assert.Equal("{\"before\": true}", File.ReadAllText(existingFile));
            Assert.False(File.Exists(newFile));
        }

        [Theory]
        [InlineData("wsl-2", false, "{\"useWindowsContainers\": true}", "{\"engineTypeWindows\":\"wsl2\"}")]
        [InlineData("windows", true, "{\"noWindowsContainers\": true}", "{\"useWindowsContainers\":true}")]
        [InlineData("", true, "{\"useWindowsContainers\": \"True\"}", "{\"useWindowsContainers\":true}")]
        [InlineData("hyper-v", true, "{}", "{\"engineTypeWindows\":\"hyper-v\",\"noWindowsContainers\":true}")]
        public void InstallSettingsGetTheChosenEngine(string backend, bool noWindowsContainers, string before, string after)
        {
            var settings = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(before);
            InstallWorkflow.NormalizeEngineSettings(settings, backend, noWindowsContainers);
            Assert.Equal(after, Newtonsoft.Json.JsonConvert.SerializeObject(settings));
        }
    }
}
