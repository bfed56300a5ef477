/*
 * Registers and unregisters named client pipes. NotificationsClientPool implements both this and
 * IBlockingNotificationsSender.
 */
using System.Threading.Tasks;
using Docker.Core.Di;

namespace Docker.ApiServices.Notifications
{
    [ImplementedBy(typeof(NotificationsClientPool))]
    public interface INotificationsClientPool
    {
        Task RegisterClientPipe(string pipename);
        void UnregisterClientPipe(string pipeName);
    }
}
