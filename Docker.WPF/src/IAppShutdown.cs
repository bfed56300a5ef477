/*
 * Declares an asynchronous shutdown; callers await the returned task.
 */
using System.Threading.Tasks;

namespace Docker.WPF {
    public interface IAppShutdown {
        Task ShutdownAsync();
    }
}
