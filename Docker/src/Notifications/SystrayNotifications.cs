using System;
using System.Windows.Forms;
using Docker.ApiServices.Notifications;
using Docker.Systray;

namespace Docker.Notifications
{
    /// <summary>
    /// Shows notifications in the tray: a title sets the status line and icon, a body pops up a
    /// balloon. isWaiting true animates the icon, false shows it still, null leaves it as it is.
    /// While a handle of NotifyAndHold is held, the status line keeps the held title; statuses
    /// given meanwhile show when the last handle is released.
    /// </summary>
    public class SystrayNotifications : ISystrayNotifications
    {
        private readonly Systray.Systray _systray;
        private readonly ILogger _logger = new Logger(typeof(SystrayNotifications));
        private readonly object _lock = new object();
        private int _holds;
        private Status _status = Status.Starting;
        private string _text;

        public SystrayNotifications(Systray.Systray systray)
        {
            _systray = systray;
        }

        public IDisposable NotifyAndHold(string title, string body, NotificationLevel level, bool? isWaiting = null, bool stopped = false)
        {
            lock (_lock)
            {
                Notify(title, body, level, isWaiting ?? true, stopped);
                _holds++;
            }

            return new Hold(this);
        }

        public void Notify(string title, string body = "", NotificationLevel level = NotificationLevel.Info, bool? isWaiting = null, bool stopped = false)
        {
            SetStatus(title, isWaiting, stopped, level == NotificationLevel.Error);
            if (!string.IsNullOrWhiteSpace(body))
            {
                _systray.ShowBalloon(title, body, level == NotificationLevel.Error ? ToolTipIcon.Error : level == NotificationLevel.Warning ? ToolTipIcon.Warning : ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// The exception may be null; the message, when given, is the title.
        /// </summary>
        public void NotifyError(Exception exception, string message = null)
        {
            _logger.Error($"{message}: {exception}");
            var title = message ?? "Docker Desktop failed";
            SetStatus(title, false, false, true);
            _systray.ShowBalloon(title, exception?.Message ?? title, ToolTipIcon.Error);
        }

        public void SetStatus(string message, bool? isWaiting, bool stopped = false)
        {
            SetStatus(message, isWaiting, stopped, false);
        }

        public void SetErrorStatus(string message)
        {
            SetStatus(message, false, false, true);
        }

        public void SetBackgroundDownloadState(BackgroundDownloadState downloadState, string details)
        {
            _logger.Info($"Update download {downloadState}: {details}");
        }

        private void SetStatus(string text, bool? isWaiting, bool stopped, bool error)
        {
            lock (_lock)
            {
                _status = error ? Status.Error
                    : stopped ? Status.Stopped
                    : isWaiting == true ? Status.Starting
                    : isWaiting == false ? Status.Running
                    : _status;
                _text = text;
                if (_holds == 0)
                {
                    _systray.SetStatus(_status, _text);
                }
            }
        }

        private void Release()
        {
            lock (_lock)
            {
                if (--_holds == 0)
                {
                    _systray.SetStatus(_status, _text);
                }
            }
        }

        private sealed class Hold : IDisposable
        {
            private SystrayNotifications _owner;

            public Hold(SystrayNotifications owner)
            {
                _owner = owner;
            }

            /// <summary>
            /// Releases once, however often it is called.
            /// </summary>
            public void Dispose()
            {
                _owner?.Release();
                _owner = null;
            }
        }
    }
}
