/*
 * Shows the choice between an install for all users and one for the current user, along with the
 * backend radios. The constructor reorders, checks and hides controls based on the edition and the
 * docker-vmm flags. The caller reads the public properties after the dialog closes.
 * OnInstallTypeChanged keeps only the options panel of the chosen install type enabled.
 */
using Docker.Installer.Features;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Docker.Installer
{
    /// <summary>
    /// User interface which provides the user with a choice of system-wide
    /// vs. per-user install types (and modifies UI/infrastructure accordingly).
    /// </summary>
    public partial class InstallTypeDialog : Window
    {
        public InstallTypeDialog(
            bool isHome = false,
            DockerVmmFlags dockerVmm = null,
            bool whpUnavailable = false)
        {
            this.InitializeComponent();

            // A null argument is treated as DockerVmmFlags.Off, so the checks below need no null
            // test.
            dockerVmm = dockerVmm ?? DockerVmmFlags.Off;

            if (dockerVmm.Available)
            {
                this.perUserBackendRun.Text = string.Empty;
                // Showing this panel is what makes PerUserBackendChosen true.
                this.perUserOptionsPanel.Visibility = Visibility.Visible;

                if (dockerVmm.ByDefault)
                {
                    // Moving the radio to the top and checking it makes docker-vmm the preselected
                    // all-users backend.
                    MoveFirst(this.allUsersBackendPanel, this.allUsersDockerVmmRadio);
                    this.allUsersDockerVmmRadio.IsChecked = true;

                    // The per-user docker-vmm default is applied only when whpUnavailable is
                    // false.
                    if (!whpUnavailable)
                    {
                        MoveFirst(this.perUserOptionsPanel, this.perUserDockerVmmRadio);
                        this.perUserDockerVmmRadio.IsChecked = true;
                    }
                }
            }
            else
            {
                this.allUsersDockerVmmRadio.Visibility = Visibility.Collapsed;
            }

            if (isHome)
            {
                this.allUsersHyperVRadio.Visibility = Visibility.Collapsed;
                this.containersPanel.Visibility = Visibility.Collapsed;
            }

            // On Home, the Hyper-V radio and containers panel are already collapsed, so without
            // docker-vmm the whole all-users options panel is hidden.
            if (isHome && !dockerVmm.Available)
            {
                this.allUsersOptionsPanel.Visibility = Visibility.Collapsed;
            }
        }

        public bool IsAllUsers => this.allUsersRadio.IsChecked.GetValueOrDefault();
        public bool UseWSL2 => this.allUsersWslRadio.IsChecked.GetValueOrDefault();
        
        /// <summary>
        /// Reads the docker-vmm radio belonging to whichever install type is selected.
        /// </summary>
        public bool UseDockerVmm => (IsAllUsers ? this.allUsersDockerVmmRadio : this.perUserDockerVmmRadio).IsChecked.GetValueOrDefault();

        public bool PerUserBackendChosen => perUserOptionsPanel.Visibility == Visibility.Visible;
        
        public bool AllowWindowsContainers => containersCheckBox.IsChecked.GetValueOrDefault();
        public bool AddShortcut => shortcutCheckBox.IsChecked.GetValueOrDefault();

        private static void MoveFirst(Panel panel, UIElement element)
        {
            // Removing first moves the element instead of adding it to the panel a second time.
            panel.Children.Remove(element);
            panel.Children.Insert(0, element);
        }

        private void OnInstallTypeChanged(object sender, RoutedEventArgs e)
        {
            // The handler may run while InitializeComponent is still loading, before these fields
            // are set.
            if (this.allUsersOptionsPanel != null && this.perUserOptionsPanel != null)
            {
                this.allUsersOptionsPanel.IsEnabled = this.allUsersRadio.IsChecked.GetValueOrDefault();
                this.perUserOptionsPanel.IsEnabled = this.perUserRadio.IsChecked.GetValueOrDefault();
            }
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog and returns this value.
            this.DialogResult = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void OnLinkNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(e.Uri.ToString());
        }
    }
}
