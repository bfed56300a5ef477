/*
 * Answers WSL check failures with dialogs. For a too-old Windows version or a missing WSL, the
 * user can switch to Hyper-V, which saves WslEngineEnabled as false, shows a restart notice and
 * runs the start action, or can quit. The start and quit actions are set from outside through
 * SetStartAction and SetQuitAction. Start is null-checked, but quit is invoked directly, so
 * SetQuitAction must be called before any prompt can quit.
 */
using System;
using Docker.Core;
using Docker.Core.Backend;
using Docker.ApiServices.Notifications;
using Docker.WPF;

namespace Docker.Notifications
{
    public class WslChecksExceptionReplier : IWslChecksExceptionReplier
    {
        private Action _quitAction;
        private Action _start;
        private readonly ISettingsLoader _settingsLoader;
        private readonly ISystrayNotifications _notifications;
        private readonly IWindowsOsInfo _windowsOsInfo;

        public WslChecksExceptionReplier(ISettingsLoader settingsLoader, ISystrayNotifications notifications, IWindowsOsInfo windowsOsInfo)
        {
            _settingsLoader = settingsLoader;
            _notifications = notifications;
            _windowsOsInfo = windowsOsInfo;
        }

        public void SetQuitAction(Action action)
        {
            _quitAction = action;
        }

        public void AskToUser(WslWindowsVersionTooLowException exception)
        {
            var restartWithHyperV = WslDialogBox.ShowWindowsVersionTooLow();

            if (restartWithHyperV)
            {
                // The setting is saved before the notice and the start call.
                _settingsLoader.SaveChanges(s => s.WslEngineEnabled = false);

                _notifications.Notify("Docker Desktop is restarting...");

                // With no start action set, the setting is still saved and the notice shown, but
                // nothing restarts.
                _start?.Invoke();
            }
            else
            {
                _quitAction.Invoke();
            }
        }

        public void AskToUser(WslNotInstalledException exception)
        {
            // The dialog is told whether Windows is a Home edition.
            var result = WslDialogBox.ShowInstallFeature(_windowsOsInfo.IsHome);

            switch (result)
            {
                case WslDialogBox.InstallFeatureResult.Later:
                    _quitAction.Invoke();
                    break;
                case WslDialogBox.InstallFeatureResult.Hyperv:
                    _settingsLoader.SaveChanges(s => s.WslEngineEnabled = false);

                    _notifications.Notify("Docker Desktop is restarting...");
                    
                    _start?.Invoke();
                    break;
                // Any other result does nothing here: the app neither quits nor restarts.
                default:
                    break;
            }
        }

        public void SetStartAction(Action start)
        {
            _start = start;
        }

        public void ShowKernelUpdateInstallPrompt()
        {
            // The start action is passed to the dialog unchanged and is null if SetStartAction was
            // never called.
            WslDialogBox.PromptForKernelInstall(_start);
        }
    }
}
