using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Docker.Core.UpdateDownloader;
using Docker.Installer.Analytics;
using Docker.Installer.Cmd;
using Microsoft.Win32;
using Xunit;
using Version = Docker.Core.Version;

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

    internal static class Installs
    {
        /// <summary>
        /// Runs a per-user install as the program does, unelevated as on Windows. Mono counts root, which
        /// runs the tests, as an administrator, and an elevated install first sets Windows ACLs on the data
        /// folder, which Mono cannot do; so an install started as root begins as the unprivileged account
        /// 65534 and gets root back as it starts its work, before it writes the test's folders, registry and
        /// update state.
        /// </summary>
        public static int PerUserInstall(InstallerSettings settings, NoAnalytics analytics, IManifestBuilder plan,
            ExistingInstallation existing = null, ConsoleWizardUI wizard = null)
        {
            var install = new PerUserInstallHandler(wizard ?? new ConsoleWizardUI(true), analytics, existing, new Version(), null, plan);
            analytics.Unelevated = Docker.Core.Identity.IsAdministrator ? WindowsIdentity.Impersonate(new IntPtr(65534)) : null;
            try
            {
                return install.Run(settings);
            }
            finally
            {
                analytics.Unelevated?.Undo();
            }
        }
    }

    [CollectionDefinition("installer")]
    public class InstallerCollection : ICollectionFixture<InstallerHost>
    {
    }

    /// <summary>
    /// Sends nothing; keeps the failed and cancelled installs it is told of, and gives the process its
    /// own account back when an unelevated install starts (see <see cref="Installs.PerUserInstall"/>).
    /// </summary>
    internal class NoAnalytics : IAnalytics
    {
        public readonly List<string> Tracked = new List<string>();
        public WindowsImpersonationContext Unelevated;
        public void TrackEventInstallStarted(string packageUrl) => Unelevated?.Undo();
        public Task TrackEventInstallFinished() => Task.CompletedTask;
        public void TrackActionCancelInstall() => Tracked.Add("cancelled");
        public void TrackEventFailToInstall(Exception exception) => Tracked.Add(exception.Message);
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
        private readonly IPrerequisite[] _prerequisites;

        public EmptyPlan(params IPrerequisite[] prerequisites) => _prerequisites = prerequisites;

        public Manifest Build(InstallerSettings settings) => BuildForInstalled(settings, null);

        public Manifest BuildForInstalled(InstallerSettings settings, ExistingInstallation installed) =>
            new Manifest("2", "2.0", new IStep[0], _prerequisites, "", new IStep[0], new IStep[0], "InstallerTests", "Test");
    }

    /// <summary>Closes the wizard while the install checks its prerequisites, as a user's cancel does.</summary>
    internal class CancelsTheWizard : IPrerequisite
    {
        private readonly ConsoleWizardUI _wizard;

        public CancelsTheWizard(ConsoleWizardUI wizard) => _wizard = wizard;

        public string ErrorMessage => "";
        public int ExitCode => 0;

        public Task<bool> IsFullFilledAsync(CancellationToken cancellationToken)
        {
            _wizard.CloseWithoutConfirm();
            return Task.FromResult(true);
        }
    }
}
