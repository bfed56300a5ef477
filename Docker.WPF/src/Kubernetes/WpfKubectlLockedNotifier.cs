/*
 * Asks the user whether a locked kubectl file may be deleted, and deletes it only on confirmation.
 * Delete failures are logged and not rethrown, so the caller carries on either way.
 */
using System;
using System.IO;
using System.Windows;
using Docker.ApiServices.Kubernetes;
using Docker.Core;

namespace Docker.WPF.Kubernetes {
    public class WpfKubectlLockedNotifier : IKubectlLockedNotifier {
        private readonly Logger _log = new Logger("WpfKubectlLockedNotifier");

        public void AskUserPermissionToDeleteKubectl(string kubectlFilepath) {
            // Invoke runs the dialog on the UI thread and blocks the calling thread until it
            // returns.
            Application.Current.Dispatcher.Invoke(() => {
                if (!PerformKubectlLockDeleteBox.ShowConfirm()) return;
                try {
                    File.Delete(kubectlFilepath);
                } catch (Exception e) {
                    _log.Error($"failed to delete {kubectlFilepath}: {e}");
                }
            });
        }
    }
}
