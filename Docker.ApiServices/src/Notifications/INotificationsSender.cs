using Docker.Core.Di;
using System.Threading.Tasks;

namespace Docker.ApiServices.Notifications
{

    /// <summary>
    ///     This interface is responsible for sending notification between UI and the backend 
    /// </summary>
    [ImplementedBy(typeof(NotificationsClientPool))]
    public interface INotificationsSender
    {
        /// <summary>
        /// The implementation is resolved through the ImplementedBy attribute, which names
        /// NotificationsClientPool.
        /// </summary>
        Task SendNotification(DesktopNotificationModel notification);
    }
}
