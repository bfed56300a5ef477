/*
 * Modal window that lists the processes locking files and reports the user's choice through
 * Result. The Kill and Refresh handlers set Result and close the window. Closing it any other way
 * leaves Result at its default, Cancel, which makes the caller abort the installation.
 */
using Docker.Core;
using System.Collections.Generic;
using System.Windows;

namespace Docker.Installer
{
    public partial class LockingProcessesDialog : Window
    {
        public KillLockingProcessesAction.PromptForActionResult Result { get; private set; } = KillLockingProcessesAction.PromptForActionResult.Cancel;

        public LockingProcessesDialog(List<ResourceManager.RMProcessInfo> processes)
        {
            InitializeComponent();
            appList.ItemsSource = processes;
        }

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
