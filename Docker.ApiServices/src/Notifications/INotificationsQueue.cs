/*
 * Triggers a desktop notification with a void call. Implemented by
 * BackgroundThreadNotificationsQueue.
 */
using Docker.Core.Di;

namespace Docker.ApiServices.Notifications
{
    [ImplementedBy(typeof(BackgroundThreadNotificationsQueue))]
    public interface INotificationsQueue
    {
        void TriggerNotification(DesktopNotification notification);
    }
}
