/*
 * Posts tray notifications and returns recent engine state events. A failing notification is
 * logged and turned into a 400 carrying the exception message. The events endpoint returns the
 * recorder's array as is.
 */
using Docker.ApiServices.EngineStatus;
using Docker.ApiServices.Notifications;
using Docker.Core;
using System;
using System.Web;
using System.Web.Http;

namespace Docker.HttpApi.Controllers
{
    public class NotificationsController : ApiController
    {
        private readonly ISystrayNotifications _notifications;
        private readonly IEngineStateNotificationRecorder _engineStateNotificationRecorder;
        /// <summary>
        /// The logger is created per controller instance, not injected.
        /// </summary>
        private readonly ILogger _logger = new Logger(typeof(NotificationsController));

        public NotificationsController(ISystrayNotifications notifications, IEngineStateNotificationRecorder engineStateNotificationRecorder)
        {
            _notifications = notifications;
            _engineStateNotificationRecorder = engineStateNotificationRecorder;
        }

        [HttpPost]
        [Route("notifications")]
        public IHttpActionResult PostNotification(NativeNotificationModel notification)
        {
            try
            {
                // Title, body and level are passed through unchecked, and any exception thrown by
                // Notify, whatever its cause, is reported as a bad request.
                _notifications.Notify(notification.Title, notification.Body, notification.Level);
            }
            catch (Exception e)
            {
                var errorMessage = "Error triggering notification: " + e.Message;
                _logger.Error(errorMessage);
                return BadRequest(errorMessage);
            }
            return Ok();
        }


        [HttpGet]
        [Route("vm/events")]
        public TimestampedEngineStateNotification[] GetLast5NotificationEvents()
        {
            return _engineStateNotificationRecorder.GetLast5Events();
        }
    }
}
