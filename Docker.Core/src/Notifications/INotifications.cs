/*
 * Declares user-facing notifications and status updates, with separate calls for errors.
 */
using Docker.Core.Tracking;
using System;

namespace Docker.Core.Notifications
{
    public interface INotifications
    {
        /// <summary>
        /// useAnimation is nullable, so it has three states (true, false, null), and the analytic
        /// event defaults to None.
        /// </summary>
        void Notify(string title, string body, bool? useAnimation, AnalyticEvents analyticEvents = AnalyticEvents.None);
        void NotifyError(Exception exception, string message = null);
        void SetStatus(string message, bool? useAnimation, AnalyticEvents analyticEvents = AnalyticEvents.None);
        void SetErrorStatus(string message);
    }

}
