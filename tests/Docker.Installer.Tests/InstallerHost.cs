using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Docker.Core.UpdateDownloader;
using Docker.Installer.Analytics;
using Microsoft.Win32;
using Xunit;

namespace Docker.Installer.Tests
{
    /// <summary>
    /// Shared by every test class, which therefore run one after the other. The install plan
    /// reads the Windows version from the (emulated) registry and the update state file lives in
    /// the machine-wide data folder: both are set up when missing, as on a Windows host, and left
    /// in place for the other test projects that read them too.
    /// </summary>
    public class InstallerHost
    {
        public InstallerHost()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                if (key.GetValue("CurrentBuildNumber") == null)
                {
                    key.SetValue("CurrentBuildNumber", "19045");
                }
                if (key.GetValue("EditionID") == null)
                {
                    key.SetValue("EditionID", "Professional");
                }
            }
            Directory.CreateDirectory(Paths.CommonApplicationData);
        }

        public static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "installer-tests", Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    [CollectionDefinition("installer")]
    public class InstallerCollection : ICollectionFixture<InstallerHost>
    {
    }

    /// <summary>Records nothing: the tests look at files and the registry, not at telemetry.</summary>
    internal class NoAnalytics : IAnalytics
    {
        public void TrackEventInstallStarted(string packageUrl) { }
        public Task TrackEventInstallFinished() => Task.CompletedTask;
        public void TrackActionCancelInstall() { }
        public void TrackEventFailToInstall(Exception exception) { }
        public void TrackEventFailToPatchInstall(Exception exception) { }
        public void TrackEventUninstallStarted() { }
        public void TrackEventCancelUninstall() { }
        public void TrackEventFailToUninstall(Exception exception) { }
        public void TrackEventCheckForUpdateInfo(string message) { }
        public Task TrackEventUpdateReverted(bool success) => Task.CompletedTask;
        public void TrackEventProcessLock(IEnumerable<string> processNames) { }
        public void TrackEventScheduleDeletion(string dir, string path) { }
        public void AddInstallMetadata(string key, object value) { }
    }

    /// <summary>A plan with no steps, for tests of the file moves around them.</summary>
    internal class EmptyPlan : IManifestBuilder
    {
        public Manifest Build(InstallerSettings settings) => BuildForInstalled(settings, null);

        public Manifest BuildForInstalled(InstallerSettings settings, ExistingInstallation installed) =>
            new Manifest("2", "2.0", new IStep[0], new IPrerequisite[0], "", new IStep[0], new IStep[0], "InstallerTests", "Test");
    }
}
