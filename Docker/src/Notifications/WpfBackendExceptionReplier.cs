/*
 * Shows WPF message boxes for backend warnings and fatal errors. QuitWithMessage skips the box for
 * an empty message, then runs the quit action, so SetQuitAction must be called first or Invoke
 * throws.
 */
using System;
using Docker.ApiServices.Notifications;
using Docker.WPF;

namespace Docker.Notifications
{
    public class WpfBackendExceptionReplier : IBackendExceptionReplier
    {
        private Action _quitAction;

        public void SetQuitAction(Action action)
        {
            _quitAction = action;
        }

        public void Warn(string message)
        {
            WarnMessageBox.ShowConfirm(message);
        }

        public void QuitWithMessage(string message)
        {
            if (message.Length > 0)
            {
                QuitMessageBox.ShowOk(message);
            }

            _quitAction.Invoke();
        }
    }
}
