/*
 * Dialog about installing the WSL 2 kernel that offers restart or cancel. Restart closes the
 * dialog first and then invokes the action supplied by the caller. Clicked hyperlinks are opened
 * by the system's default handler.
 */
using System;
using System.Windows;
using System.Windows.Navigation;

namespace Docker.WPF {
    /// <summary>
    ///     Interaction logic for Wsl2KernelInstallDialog.xaml
    /// </summary>
    public partial class Wsl2KernelInstallDialog {
        private readonly Action _restart;

        public Wsl2KernelInstallDialog(Action restart) {
            InitializeComponent();
            _restart = restart;
        }

        private void RestartButton_Click(object sender, RoutedEventArgs e) {
            Close();
            _restart();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e) {
            Close();
        }

        private void OnNavigateLink(object sender, RequestNavigateEventArgs e) {
            System.Diagnostics.Process.Start(e.Uri.AbsoluteUri);
            // Marking the event handled stops WPF from also navigating to the link itself.
            e.Handled = true;
        }
    }
}
