/*
 * Prompts the user about WSL problems: a Windows version that is too old, WSL not installed, or a
 * kernel update. Quit and start actions are supplied through setters.
 */
using System;
using Docker.Core.Backend;

namespace Docker.ApiServices.Notifications
{
    public interface IWslChecksExceptionReplier
    {
        void SetQuitAction(Action action);
        void AskToUser(WslWindowsVersionTooLowException exception);
        void AskToUser(WslNotInstalledException exception);
        void SetStartAction(Action start);
        void ShowKernelUpdateInstallPrompt();
    }
}
