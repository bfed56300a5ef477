/*
 * Drives the backend service's routes through the shared BackendHost fixture's pipe client and
 * checks their effects on real files, folders and processes. xUnit builds one instance of this
 * class per test, so each test gets its own temporary folder, which Dispose deletes. Dispose also
 * clears the host's AdminSettings, because the one host outlives every instance and a lock left by
 * one test would reach the next. Tests that touch machine-wide folders first assert those paths
 * are absent, note which roots they had to create, and delete only those in a finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Docker.Backend.Migration;
using Docker.Backend.Processes;
using Docker.Core;
using Docker.Core.BackendAPI;
using HttpOverStream.NamedPipe;
using Xunit;

namespace Docker.Backend.Tests
{
    /// <summary>The service's routes, through its real controllers, as the GUI calls them.</summary>
    public class BackendApiTests : IClassFixture<BackendHost>, IDisposable
    {
        /// <summary>
        /// Shared by every test of the class through IClassFixture, so any state set on it, such as
        /// AdminSettings, must be reset per test.
        /// </summary>
        private readonly BackendHost _host;
        /// <summary>
        /// Unique per test instance, so tests can reuse names like "old" and "new" without
        /// clashing; Dispose deletes it recursively.
        /// </summary>
        private readonly string _temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "backend-" + Guid.NewGuid().ToString("N"))).FullName;

        public BackendApiTests(BackendHost host)
        {
            _host = host;
        }

        public void Dispose()
        {
            // Restores the case with no administrator settings for the next test, since the host
            // outlives this instance.
            _host.AdminSettings = null;
            Directory.Delete(_temp, true);
        }

        /// <summary>
        /// Creates the nested folder under _temp with all its parents and returns its full path;
        /// Dir("old", "volume") gives _temp/old/volume and creates old too if needed.
        /// </summary>
        private string Dir(params string[] names) => Directory.CreateDirectory(Path.Combine(_temp, Path.Combine(names))).FullName;

        /// <summary>
        /// The default content "x" is used where only a file's existence matters.
        /// </summary>
        private static void Write(string path, string text = "x") => File.WriteAllText(path, text);

        [Fact]
        public async Task MoveDataFolderMovesOnlyDisksAndDiskFolders()
        {
            var oldDir = Dir("old");
            var newDir = Dir("new");
            Write(Path.Combine(oldDir, DiskPathHelper.VhdxName), "disk");
            // The target already holds a stale disk, so the move must overwrite it: the check
            // below expects the old folder's "disk" content.
            Write(Path.Combine(newDir, DiskPathHelper.VhdxName), "stale");
            // pid.txt is not a disk and must stay behind; the volume folder holds a disk and must
            // move with it, while the empty other folder must stay.
            Write(Path.Combine(oldDir, "pid.txt"));
            Write(Path.Combine(Dir("old", "volume"), DiskPathHelper.VhdxName));
            var other = Dir("old", "other");

            await _host.Client.MoveHyperVDataFolderAsync(oldDir, newDir);

            Assert.Equal("disk", File.ReadAllText(Path.Combine(newDir, DiskPathHelper.VhdxName)));
            Assert.False(File.Exists(Path.Combine(oldDir, DiskPathHelper.VhdxName)));
            Assert.True(File.Exists(Path.Combine(oldDir, "pid.txt")));
            Assert.True(File.Exists(Path.Combine(newDir, "volume", DiskPathHelper.VhdxName)));
            Assert.True(Directory.Exists(other));
        }

        [Fact]
        public async Task MoveDataFolderIsRefusedWhenTheAdministratorLockedIt()
        {
            var oldDir = Dir("old");
            Write(Path.Combine(oldDir, DiskPathHelper.VhdxName));
            // Only the data-folder lock is set and its value is null, so the lock flag alone must
            // cause the refusal.
            _host.AdminSettings = EnterpriseConfigurationFile.Default();
            _host.AdminSettings.LinuxVM.DataFolder = new Lockable<string>(null, true);

            // The service's error answer reaches the test as HttpBadResponseException carrying the
            // service's message.
            var e = await Assert.ThrowsAsync<HttpBadResponseException>(
                () => _host.Client.MoveHyperVDataFolderAsync(oldDir, Path.Combine(_temp, "new")));
            Assert.Equal("Administrator has locked the DataFolder location", e.Message);

            // The refusal must come before anything moves, so the disk is still in the old folder.
            Assert.True(File.Exists(Path.Combine(oldDir, DiskPathHelper.VhdxName)));
        }

        [Fact]
        public async Task VhdxSizeOfAFileThatIsNoDiskIsMinusOne()
        {
            var notADisk = Path.Combine(_temp, "disk.txt");
            Write(notADisk);
            // -1 is the answer for a file that is not a disk, rather than an exception.
            Assert.Equal(-1, await _host.Client.TryGetVhdxSize(notADisk));
            // Refused by the disk check, before the host is asked for the size.
            Assert.Contains($"Failed to get {notADisk} size: Invalid disk", new Logger("test").AllLogs());
        }

        [Fact]
        public async Task MigrateDiskPathRenamesAnOldDiskAndAnswersItsFolder()
        {
            var dir = Dir("vm");
            // The disk has the old MobyLinuxVM.vhdx name; migration renames it in place to
            // DiskPathHelper.VhdxName and answers the folder, not the file.
            Write(Path.Combine(dir, "MobyLinuxVM.vhdx"), "disk");

            Assert.Equal(dir, await _host.Client.MigrateDiskPathAsync(Path.Combine(dir, "MobyLinuxVM.vhdx")));
            Assert.Equal("disk", File.ReadAllText(Path.Combine(dir, DiskPathHelper.VhdxName)));
        }

        [Fact]
        public async Task MigrateAppMovesThePkiFolderToTheNewMachineWideFolder()
        {
            var source = Path.Combine(BackendAppMigrator.OldCommonApplicationData, "pki");
            var target = Path.Combine(Paths.CommonApplicationData, "pki");
            // The finally block deletes both paths recursively, so the test refuses to run if
            // either already exists rather than destroy data it did not create.
            Assert.False(Directory.Exists(source) || Directory.Exists(target), "this machine already holds " + source + " or " + target);
            // Only roots this test creates are removed afterwards, so existing machine folders
            // survive.
            var createdOldRoot = !Directory.Exists(BackendAppMigrator.OldCommonApplicationData);
            var createdRoot = !Directory.Exists(Paths.CommonApplicationData);
            Directory.CreateDirectory(Paths.CommonApplicationData);
            Write(Path.Combine(Directory.CreateDirectory(source).FullName, "ca.pem"), "ca");
            try
            {
                await _host.Client.MigrateAppAsync();

                Assert.Equal("ca", File.ReadAllText(Path.Combine(target, "ca.pem")));
                // A move, not a copy: the old pki folder must be gone.
                Assert.False(Directory.Exists(source));
            }
            finally
            {
                if (Directory.Exists(target)) Directory.Delete(target, true);
                if (Directory.Exists(source)) Directory.Delete(source, true);
                if (createdOldRoot) Directory.Delete(BackendAppMigrator.OldCommonApplicationData, true);
                if (createdRoot) Directory.Delete(Paths.CommonApplicationData, true);
            }
        }

        [Fact]
        public async Task VersionAnswersTheServicesVersion()
        {
            // A raw pipe HttpClient rather than BackendAPIClient, to call the version route
            // directly.
            using (var client = new NamedPipeHttpClientBuilder(_host.PipeName).Build())
            {
                // The base address lets the relative "version" path form an absolute URI; the
                // request itself travels over the pipe.
                client.BaseAddress = new Uri("http://backend/");
                var version = await client.GetJsonAsync<VersionModel>("version");
                // Qualified as Core.Version because using System also brings System.Version into
                // scope.
                var expected = new Core.Version();
                // The five fields are compared as one array, so a failure shows all of them
                // together.
                Assert.Equal(
                    new object[] { expected.Major, expected.Minor, expected.Patch, expected.BuildNumber, expected.Informational },
                    new object[] { version.Major, version.Minor, version.Patch, version.BuildNumber, version.Informational });
            }
        }

        [Fact]
        public async Task StoppingTheProtectedProxyWhenNoneRunsSucceeds()
        {
            // The GUI stops it before starting a proxy of its own, most often with none running.
            Assert.Null(await Record.ExceptionAsync(() => _host.Client.StopWindowsDaemonProtectedProxyAsync()));
        }

        [Fact]
        public async Task EnablingAVersionPackDropsTheLinksOfTheOthersAndAMissingPackIsRefused()
        {
            // Two fake packs, each with one tool under bin and a manifest naming it; enabling pack
            // b must drop the link to pack a's tool.
            var packA = Paths.VersionPackFolder("test-pack-a");
            var packB = Paths.VersionPackFolder("test-pack-b");
            // The link of a tool that only the other pack has, and a file of no pack.
            var link = Path.Combine(Paths.BinSymlinkFolder, "test-pack-a-tool.exe");
            var noPack = Path.Combine(Paths.BinSymlinkFolder, "test-pack-none.exe");
            // The shared root is removed afterwards only if this test created it.
            var createdRoot = !Directory.Exists(Paths.CommonApplicationData);
            try
            {
                foreach (var (folder, name) in new[] { (packA, "test-pack-a"), (packB, "test-pack-b") })
                {
                    Write(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "bin")).FullName, name + "-tool.exe"));
                    Write(Path.Combine(folder, "manifest.json"), "{\"name\":\"" + name + "\",\"label\":\"" + name + "\"}");
                }
                Directory.CreateDirectory(Paths.BinSymlinkFolder);
                Write(link);
                Write(noPack);

                // Enabling b removes the link to a tool of another pack but keeps a file that
                // belongs to no pack.
                await _host.Client.EnableVersionPackAsync("test-pack-b", new Settings());
                Assert.False(File.Exists(link));
                Assert.True(File.Exists(noPack));

                // A pack with no installed folder is refused with the service's message.
                var e = await Assert.ThrowsAsync<HttpBadResponseException>(() => _host.Client.EnableVersionPackAsync("test-pack-missing", new Settings()));
                Assert.Equal("Version pack test-pack-missing is not installed", e.Message);
            }
            finally
            {
                if (Directory.Exists(packA)) Directory.Delete(packA, true);
                if (Directory.Exists(packB)) Directory.Delete(packB, true);
                if (File.Exists(link)) File.Delete(link);
                if (File.Exists(noPack)) File.Delete(noPack);
                if (createdRoot) Directory.Delete(Paths.CommonApplicationData, true);
            }
        }

        [Fact]
        public async Task StartingWindowsContainersKillsALingeringDaemonButLeavesAProcessOfAnotherName()
        {
            // The daemon writes its pid to docker\docker.pid beside the machine-wide folder.
            var pidFolder = Path.Combine(Path.GetDirectoryName(Paths.CommonApplicationData), "docker");
            // The finally block deletes the folder only if this test created it.
            var pidFile = Path.Combine(pidFolder, "docker.pid");
            // Refuses to run over a real pid file, which the route would act on and then delete.
            Assert.False(File.Exists(pidFile), "this machine already holds " + pidFile);
            var createdFolder = !Directory.Exists(pidFolder);
            var createdDataRoot = !Directory.Exists(Paths.DefaultWindowsDaemonDataRoot);
            var daemon = Path.Combine(_temp, "dockerd");
            // A copy of sleep named dockerd, so the lingering process has the daemon's name while
            // the other runs plain sleep; only the name tells them apart.
            File.Copy("/bin/sleep", daemon);
            var other = Process.Start("sleep", "60");
            var lingering = Process.Start(daemon, "60");
            try
            {
                Directory.CreateDirectory(pidFolder);
                // The pid file names first the unrelated process, then the fake daemon; each call
                // must delete the pid file, but only the daemon-named process may be killed.
                foreach (var process in new[] { other, lingering })
                {
                    Write(pidFile, process.Id.ToString());
                    // No Windows daemon can start here: the route fails after the clean-up.
                    await Assert.ThrowsAnyAsync<Exception>(() => _host.Client.StartWindowsContainersAsync(new Settings(), "{}", null, CancellationToken.None));
                    Assert.False(File.Exists(pidFile));
                }

                // The other process must still be running after its pid was read.
                Assert.False(other.HasExited);
                // The fake daemon's sleep lasts 60 seconds, so exiting within 10 shows it was
                // killed.
                Assert.True(lingering.WaitForExit(10000));
            }
            finally
            {
                // Kills whatever is left, even after a failed assertion, so no sleep outlives the
                // test.
                foreach (var process in new[] { other, lingering })
                {
                    if (!process.HasExited) process.Kill();
                }
                if (createdFolder && Directory.Exists(pidFolder)) Directory.Delete(pidFolder, true);
                // The route can create the Windows daemon data root; it is removed only if it did
                // not exist before.
                if (createdDataRoot && Directory.Exists(Paths.DefaultWindowsDaemonDataRoot)) Directory.Delete(Paths.DefaultWindowsDaemonDataRoot, true);
            }
        }
    }
}
