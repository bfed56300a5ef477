using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Docker.Core;
using Docker.Installer.Cmd;
using Microsoft.Win32;
using Xunit;
using Version = Docker.Core.Version;

namespace Docker.Installer.Tests
{
    /// <summary>
    /// Tests in one xunit collection never run in parallel with each other, so these installs do
    /// not race over the same registry keys.
    /// </summary>
    [Collection("installer")]
    public class WorkflowTests
    {
        /// <summary>
        /// Parses the arguments the same way the installer's command line is parsed.
        /// </summary>
        private static InstallerSettings Args(params string[] args) => InstallerSettings.FromArgs(args);

        [Fact]
        public void PrepareUnpacksThePackageIntoTheFolder()
        {
            var dir = InstallerHost.TempDir();
            var content = Path.Combine(dir, "content");
            Directory.CreateDirectory(Path.Combine(content, "resources", "bin"));
            File.WriteAllText(Path.Combine(content, "Docker Desktop.exe"), "app");
            File.WriteAllText(Path.Combine(content, "resources", "bin", "docker.exe"), "cli");
            var package = Path.Combine(dir, "package.zip");
            ZipFile.CreateFromDirectory(content, package);
            var target = Path.Combine(dir, "prepared");

            var prepare = new PrepareHandler(new ConsoleWizardUI(true), new NoAnalytics(), new PerUserManifestBuilder(new Version()), null);

            // Single-dash options and "--name=value" options are both accepted on one command
            // line.
            Assert.Equal(ExitCodes.Success, prepare.Run(Args("prepare", "-package", package, "--prepare-dir=" + target, "--quiet")));
            Assert.Equal("cli", File.ReadAllText(Path.Combine(target, "resources", "bin", "docker.exe")));
            Assert.True(File.Exists(Path.Combine(target, "Docker Desktop.exe")));

            // A file that is no archive fails the preparation.
            File.WriteAllText(package, "not an archive");
            // A new target folder keeps the earlier unpacked files out of the way, so the failure
            // can only come from the package.
            Assert.Equal(ExitCodes.Failed, prepare.Run(Args("prepare", "-package", package, "--prepare-dir=" + target + "2", "--quiet")));
        }

        [Fact]
        public void DataRootInsideTheInstallDirIsRefused()
        {
            var dir = InstallerHost.TempDir();
            var install = new PerUserInstallHandler(new ConsoleWizardUI(true), new NoAnalytics(), null, new Version(), null,
                new PerUserManifestBuilder(new Version()));
            var settings = Args("install", "-package", "p.zip", "--user", "--quiet", "--installation-dir=" + dir,
                "--wsl-default-data-root=" + Path.Combine(dir, "data"));

            // p.zip is never created, so the refusal has to happen before the package is opened,
            // and it is thrown rather than returned as an exit code.
            var e = Assert.Throws<ArgumentException>(() => install.Run(settings));
            Assert.Contains("--wsl-default-data-root", e.Message);

            // Recorded roots: the store file wins over the legacy one; a sibling folder is not inside.
            var store = Path.Combine(dir, "settings-store.json");
            var legacy = Path.Combine(dir, "settings.json");
            File.WriteAllText(legacy, "{\"DataFolder\": \"" + Path.Combine(dir, "legacy") + "\"}");
            // The sibling case, e.g. install dir C:\t\abc and root C:\t\abc2\disks, shares the
            // text prefix but not a path segment, so it must not count as inside.
            File.WriteAllText(store, "{\"DataFolder\": \"" + dir + "2/disks\"}");
            // The third file does not exist, and a missing file contributes no root.
            var roots = DataRootCheck.FromSettingsFiles(store, legacy, Path.Combine(dir, "none.json"), null);
            DataRootCheck.ThrowIfUnderInstallDir(dir, roots, null);
            File.Delete(store);
            // With the store file gone, the legacy root dir\legacy is read, and it lies inside
            // dir.
            roots = DataRootCheck.FromSettingsFiles(store, legacy, Path.Combine(dir, "none.json"), null);
            Assert.Throws<ArgumentException>(() => DataRootCheck.ThrowIfUnderInstallDir(dir, roots, null));
        }

        [Fact]
        public void AFailedOrCancelledInstallIsTracked()
        {
            var dir = InstallerHost.TempDir();
            var settings = Args("install", "-package", Path.Combine(dir, "missing.zip"), "--user", "--quiet",
                "--installation-dir=" + Path.Combine(dir, "app"));
            var analytics = new NoAnalytics();

            // The package is missing, so the install fails.
            Assert.Equal(ExitCodes.Failed, Installs.PerUserInstall(settings, analytics, new EmptyPlan()));
            var wizard = new ConsoleWizardUI(true);
            // The same wizard goes to the plan and to the install, so cancelling it reaches the
            // running install.
            Assert.Equal(ExitCodes.Cancelled, Installs.PerUserInstall(settings, analytics, new EmptyPlan(new CancelsTheWizard(wizard)), wizard: wizard));

            // One event per run, in run order.
            Assert.Equal(2, analytics.Tracked.Count);
            Assert.StartsWith("Installation failed: ", analytics.Tracked[0]);
            Assert.Equal("cancelled", analytics.Tracked[1]);
        }

        [Fact]
        public void AFailedPerUserInstallLeavesNoUninstallEntry()
        {
            var dir = InstallerHost.TempDir();
            var content = Path.Combine(dir, "content");
            Directory.CreateDirectory(content);
            File.WriteAllText(Path.Combine(content, "Docker Desktop.exe"), "app");
            var package = Path.Combine(dir, "package.zip");
            // The package holds only the app exe, with no resources\bin.
            ZipFile.CreateFromDirectory(content, package);
            // Without the backend binaries the install is registered, then fails its validation.
            var settings = Args("install", "-package", package, "--user", "--quiet",
                "--installation-dir=" + Path.Combine(dir, "app"), "--registry-key=InstallerTests");

            Assert.Equal(ExitCodes.Failed, Installs.PerUserInstall(settings, new NoAnalytics(), new EmptyPlan()));
            // The uninstall entry written before validation must be removed again when the install
            // fails.
            Assert.Null(ExistingInstallation.FromRegistry(settings));
        }

        [Fact]
        public void UninstallRemovesFilesAndRegistration()
        {
            // A key unique to this run keeps entries from other tests or earlier runs out of the
            // lookup.
            var key = "InstallerTests-" + Guid.NewGuid().ToString("N");
            var basePath = InstallerHost.TempDir();
            File.WriteAllText(Path.Combine(basePath, "Docker Desktop.exe"), "app");
            var settings = Args("uninstall", "--keep-data", "--quiet", "--registry-key=" + key);
            var plan = new PerUserManifestBuilder(new Version()).Build(settings);
            // Registers the product directly under the current user without installing it, so the
            // entry cannot come from the machine hive.
            RegisterProductStep.Register(basePath, plan, Registry.CurrentUser, settings);
            var existing = ExistingInstallation.FromRegistry(settings);
            Assert.False(existing.FromLocalMachine);
            Assert.Equal(basePath, existing.BasePath);

            var uninstall = new PerUserUninstallHandler(new ProcessEnvironmentDetector(), new ConsoleWizardUI(true), new NoAnalytics(),
                existing, new PerUserManifestBuilder(new Version()));

            Assert.Equal(ExitCodes.Success, uninstall.Run(settings));
            // The whole base folder goes, not just the exe inside it.
            Assert.False(Directory.Exists(basePath));
            Assert.Null(ExistingInstallation.FromRegistry(settings));
        }
    }
}
