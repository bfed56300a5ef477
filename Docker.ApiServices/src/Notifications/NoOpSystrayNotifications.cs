/*
 * Implements ISystrayNotifications with members that ignore their arguments and do nothing. Only
 * NotifyAndHold returns a value, a new NoOpDispose, so callers that hold a notification in a using
 * block still get an object to dispose.
 */
using System;

namespace Docker.ApiServices.Notifications
{
    public class NoOpSystrayNotifications : ISystrayNotifications
    {
        /// <summary>
        /// Returns a new object rather than null, so a caller's using block or Dispose call does
        /// not throw.
        /// </summary>
        public IDisposable NotifyAndHold(string title, string body, NotificationLevel level, bool? useAnimation, bool stopped = false)
        {
            return new NoOpDispose();
        }

        public void Notify(string title, string body, NotificationLevel level, bool? useAnimation, bool stopped = false)
        {
        }

        public void NotifyError(Exception exception, string message = null)
        {
        }

        public void SetStatus(string message, bool? useAnimation, bool stopped = false)
        {
        }

        public void SetErrorStatus(string message)
        {
        }

        public void SetBackgroundDownloadState(BackgroundDownloadState downloadState, string details)
        {
        }

        public void UpdateAvailable(bool available, string targetVersion, string targetBuild, string highlights)
        {
        }
    }

    /// <summary>
    /// Disposable whose Dispose does nothing; a new one is created for each NotifyAndHold call.
    /// </summary>
    internal class NoOpDispose : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
