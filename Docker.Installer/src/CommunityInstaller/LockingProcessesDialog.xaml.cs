/*
 * Shows a list of process entries and records whether the user chose Kill or Refresh in Result,
 * which the caller reads once the window has closed.
 */
using System.Collections.Generic;
using System.Windows;

namespace CommunityInstaller
{
    /// <summary>
    /// Interaction logic for LockingProcessesDialog.xaml
    /// </summary>
    public partial class LockingProcessesDialog : Window
    {
        public LockingProcessesDialog(List<ResourceManager.RMProcessInfo> processes)
        {
            InitializeComponent();
            appList.ItemsSource = processes;
        }

        /// <summary>
        /// Starts as Cancel, and only the two button handlers change it, so closing the window any
        /// other way reports Cancel.
        /// </summary>
        public KillLockingProcessesAction.PromptForActionResult Result { get; private set; } = KillLockingProcessesAction.PromptForActionResult.Cancel;

        private void OnKill(object sender, RoutedEventArgs e)
        {
            Result = KillLockingProcessesAction.PromptForActionResult.Kill;
            Close();
        }

        private void OnRefresh(object sender, RoutedEventArgs e)
        {
            Result = KillLockingProcessesAction.PromptForActionResult.Refresh;
            Close();
        }
    }
}
