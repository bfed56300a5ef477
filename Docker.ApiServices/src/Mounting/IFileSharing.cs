/*
 * Contract for sharing a path, with an accept flag, unsharing it, and marking synchronization as
 * syncing or ready.
 */
using System.Threading.Tasks;
using Docker.Core.Di;

namespace Docker.ApiServices.Mounting
{
    public enum SynchronizationState
    {
        Syncing,
        Ready
    }

    [ImplementedBy(typeof(FileSharing))]
    public interface IFileSharing
    {
        Task ShareAsync(string path, bool accept);

        void Unshare(string path);

        void SetSynchronizationState(SynchronizationState state);
    }
}
