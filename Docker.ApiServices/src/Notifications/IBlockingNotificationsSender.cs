/*
 * Sends a desktop notification and returns a task to await. Implemented by
 * NotificationsClientPool.
 */
using System.Threading.Tasks;
using Docker.Core.Di;

namespace Docker.ApiServices.Notifications
{
    [ImplementedBy(typeof(NotificationsClientPool))]
    public interface IBlockingNotificationsSender
    {
        Task SendNotification(DesktopNotification notification);
    }
}
