/*
 * Contract for system tray output: plain or held notifications, error notifications, a status line
 * and background download progress. The two enums supply the notification levels and the download
 * states.
 */
using System;

namespace Docker.ApiServices.Notifications
{
    public enum NotificationLevel
    {
        Info,
        Warning,
        Error,
        Success
    }
    
    public enum BackgroundDownloadState
    {
        Idle,
        /// <summary>
        /// Each state is one more than the one before it, so the values run from 0 for Idle to 4
        /// for Completed.
        /// </summary>
        Active      = Idle      + 1,
        Paused      = Active    + 1,
        Error       = Paused    + 1,
        Completed   = Error     + 1,
    }

    public interface ISystrayNotifications
    {
        IDisposable NotifyAndHold(string title, string body, NotificationLevel level, bool? isWaiting = null, bool stopped = false);
        void Notify(string title, string body = "", NotificationLevel level = NotificationLevel.Info, bool? isWaiting = null, bool stopped = false);
        void NotifyError(Exception exception, string message = null);
        void SetStatus(string message, bool? isWaiting, bool stopped = false);
        void SetErrorStatus(string message);
        void SetBackgroundDownloadState(BackgroundDownloadState downloadState, string details);
    }
}
