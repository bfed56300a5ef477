/*
 * WPF window that announces an available update, shows its release-notes HTML and offers three
 * choices. Install relaunches the current executable with flags built for applying the update and
 * then closes. Skip stores this build number under the user's registry key and closes. Ignore just
 * closes. Accepted tells the caller whether an install process was started, and in unattended mode
 * Install runs on its own once the window is activated.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using Microsoft.Win32;

namespace CommunityInstaller
{
    /// <summary>
    /// Interaction logic for NewVersionFoundDialog.xaml
    /// </summary>
    public partial class NewVersionFoundDialog : Window
    {
        private readonly string _productName;
        private readonly string _installerUrl;
        private readonly string _fallbackUrl;
        private readonly InstallerSettings _settings;
        private readonly string _build;
        private readonly ILogManager _logManager;
        private readonly ILog _log;

        public bool Accepted { get; set; }

        public NewVersionFoundDialog(string productName, string build, string humanVersion, string html, string installerUrl, long size, InstallerSettings settings, ILogManager logManager, string fallbackUrl)
        {
            InitializeComponent();

            this._productName = productName;
            this._installerUrl = installerUrl;
            this._fallbackUrl = fallbackUrl;
            this._settings = settings;
            this._build = build;
            this._logManager = logManager;
            this._log = logManager.GetLog<NewVersionFoundDialog>();

            // The size is printed exactly as given, labelled MB, with no conversion.
            this.NewVersionLabel.Text = $"Docker Desktop {humanVersion} (build: {build}) is available ({size} MB).";
            this.ReleaseNotes.NavigateToString(html);

            if (settings.UISettings.Unattended)
            {
                // The install handler is attached to Activated, so an unattended run starts
                // installing as soon as the window becomes active, without a click.
                this.Activated += this.AutoAccept;
            }
        }

        private void AutoAccept(object sender, EventArgs e)
        {
            // The handler ignores its event args, so passing null here is fine.
            this.btnInstall_Click(sender, null);
        }

        private void btnIgnore_Click(object sender, RoutedEventArgs e)
        {
            this.Accepted = false;
            this.Close();
        }

        private void btnInstall_Click(object sender, RoutedEventArgs e)
        {
            // Disabled first, so repeated clicks can't start a second relaunch while this one
            // runs.
            this.InstallButton.IsEnabled = false;
            var processes = Process.GetProcessesByName("Docker Desktop Installer");
            // More than one process named "Docker Desktop Installer" means another installer is
            // running alongside. In that case the dialog closes with Accepted false and nothing is
            // launched.
            if (processes.Length > 1) {
                this.Accepted = false;
                this.Close();
                return;
            }

            var exe = Process.GetCurrentProcess().MainModule.FileName;

            // The new process's settings come from the current settings plus the installer and
            // fallback URLs, and ToFlags turns them into command-line arguments.
            var installerSettings = new InstallerSettingsGenerator().GenerateApplyAppcastUpdateSettings(this._settings, this._logManager, this._installerUrl, this._fallbackUrl);
            var flags = installerSettings.ToFlags();
            var args = new ProcessStartInfo()
            {
                FileName = exe,
                Arguments = flags
            };

            this._log.LogOut($"Executing: {exe} {flags}");
            // The child process is not waited on. Accepted = true only means it was started.
            Process.Start(args);

            this.Accepted = true;
            this.Close();
        }

        private void btnSkipBuild_Click(object sender, RoutedEventArgs e)
        {
            // CreateSubKey opens the key or creates it. Any earlier IgnoreBuild value is
            // overwritten with this build.
            using (var key = Registry.CurrentUser.CreateSubKey($@"Software\Docker Inc.\{this._productName}"))
            {
                key.SetValue("IgnoreBuild", this._build);
            }
            this.Accepted = false;
            this.Close();
        }

        /// <summary>
        /// Navigations with no Uri pass through untouched. Every other navigation is cancelled
        /// inside the dialog, and only absolute http or https links are opened outside it through
        /// Process.Start; all other schemes are dropped.
        /// </summary>
        private void ReleaseNotes_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            if (e.Uri == null) { return; }
            e.Cancel = true;
            if (e.Uri.IsAbsoluteUri &&
                (e.Uri.Scheme == Uri.UriSchemeHttp || e.Uri.Scheme == Uri.UriSchemeHttps))
            {
                Process.Start(e.Uri.AbsoluteUri);
            }
        }
    }
}
