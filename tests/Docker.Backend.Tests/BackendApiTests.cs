using System;
using System.Diagnostics;
using System.IO;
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
        private readonly BackendHost _host;
        private readonly string _temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "backend-" + Guid.NewGuid().ToString("N"))).FullName;

        public BackendApiTests(BackendHost host)
        {
            _host = host;
        }

        public void Dispose()
        {
            _host.AdminSettings = null;
            Directory.Delete(_temp, true);
        }

        private string Dir(params string[] names) => Directory.CreateDirectory(Path.Combine(_temp, Path.Combine(names))).FullName;

        private static void Write(string path, string text = "x") => File.WriteAllText(path, text);

        [Fact]
        public async Task MoveDataFolderMovesOnlyDisksAndDiskFolders()
        {
            var oldDir = Dir("old");
            var newDir = Dir("new");
            Write(Path.Combine(oldDir, DiskPathHelper.VhdxName), "disk");
            Write(Path.Combine(newDir, DiskPathHelper.VhdxName), "stale");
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
            _host.AdminSettings = EnterpriseConfigurationFile.Default();
            _host.AdminSettings.LinuxVM.DataFolder = new Lockable<string>(null, true);

            var e = await Assert.ThrowsAsync<HttpBadResponseException>(
                () => _host.Client.MoveHyperVDataFolderAsync(oldDir, Path.Combine(_temp, "new")));
            Assert.Equal("Administrator has locked the DataFolder location", e.Message);

            Assert.True(File.Exists(Path.Combine(oldDir, DiskPathHelper.VhdxName)));
        }

        [Fact]
        public async Task VhdxSizeOfAFileThatIsNoDiskIsMinusOne()
        {
            var notADisk = Path.Combine(_temp, "disk.txt");
            Write(notADisk);
            Assert.Equal(-1, await _host.Client.TryGetVhdxSize(notADisk));
        }

        [Fact]
        public async Task MigrateDiskPathRenamesAnOldDiskAndAnswersItsFolder()
        {
            var dir = Dir("vm");
            Write(Path.Combine(dir, "MobyLinuxVM.vhdx"), "disk");

            Assert.Equal(dir, await _host.Client.MigrateDiskPathAsync(Path.Combine(dir, "MobyLinuxVM.vhdx")));
            Assert.Equal("disk", File.ReadAllText(Path.Combine(dir, DiskPathHelper.VhdxName)));
        }

        [Fact]
        public async Task MigrateAppMovesThePkiFolderToTheNewMachineWideFolder()
        {
            var source = Path.Combine(BackendAppMigrator.OldCommonApplicationData, "pki");
            var target = Path.Combine(Paths.CommonApplicationData, "pki");
            Assert.False(Directory.Exists(source) || Directory.Exists(target), "this machine already holds " + source + " or " + target);
            var createdOldRoot = !Directory.Exists(BackendAppMigrator.OldCommonApplicationData);
            var createdRoot = !Directory.Exists(Paths.CommonApplicationData);
            Directory.CreateDirectory(Paths.CommonApplicationData);
            Write(Path.Combine(Directory.CreateDirectory(source).FullName, "ca.pem"), "ca");
            try
            {
                await _host.Client.MigrateAppAsync();

                Assert.Equal("ca", File.ReadAllText(Path.Combine(target, "ca.pem")));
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
            using (var client = new NamedPipeHttpClientBuilder(_host.PipeName).Build())
            {
                client.BaseAddress = new Uri("http://backend/");
                var version = await client.GetJsonAsync<VersionModel>("version");
                var expected = new Core.Version();
                Assert.Equal(
                    new object[] { expected.Major, expected.Minor, expected.Patch, expected.BuildNumber, expected.Informational },
                    new object[] { version.Major, version.Minor, version.Patch, version.BuildNumber, version.Informational });
            }
        }

        [Fact]
        public async Task StoppingTheProtectedProxyWhenNoneRunsSucceeds()
        {
            await _host.Client.StopWindowsDaemonProtectedProxyAsync();
        }

        [Fact]
        public async Task EnablingAVersionPackDropsTheLinksOfTheOthersAndAMissingPackIsRefused()
        {
            var packA = Paths.VersionPackFolder("test-pack-a");
            var packB = Paths.VersionPackFolder("test-pack-b");
            var link = Path.Combine(Paths.BinSymlinkFolder, "test-pack-tool.exe");
            var createdRoot = !Directory.Exists(Paths.CommonApplicationData);
            try
            {
                foreach (var (folder, name) in new[] { (packA, "test-pack-a"), (packB, "test-pack-b") })
                {
                    Write(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "bin")).FullName, "test-pack-tool.exe"));
                    Write(Path.Combine(folder, "manifest.json"), "{\"name\":\"" + name + "\",\"label\":\"" + name + "\"}");
                }
                Directory.CreateDirectory(Paths.BinSymlinkFolder);
                Write(link);

                await _host.Client.EnableVersionPackAsync("test-pack-b", new Settings());
                Assert.False(File.Exists(link));

                var e = await Assert.ThrowsAsync<HttpBadResponseException>(() => _host.Client.EnableVersionPackAsync("test-pack-missing", new Settings()));
                Assert.Equal("Version pack test-pack-missing is not installed", e.Message);
            }
            finally
            {
                if (Directory.Exists(packA)) Directory.Delete(packA, true);
                if (Directory.Exists(packB)) Directory.Delete(packB, true);
                if (File.Exists(link)) File.Delete(link);
                if (createdRoot) Directory.Delete(Paths.CommonApplicationData, true);
            }
        }

        [Fact]
        public void ALingeringDaemonPidFileIsRemovedButAProcessOfAnotherNameIsLeftAlone()
        {
            var pidFile = Path.Combine(Dir("docker"), "docker.pid");
            Write(pidFile, Process.GetCurrentProcess().Id.ToString());

            new ContainerEngineHelper(new WindowsOsInfo()).ForceKillLingeringDaemon(Dir("DockerDesktop"));

            Assert.False(File.Exists(pidFile));
        }
    }
}
