using System.Threading.Tasks;
using Docker.Core.Di;

namespace Docker.Core.BackendAPI
{
    /// <summary>
    /// Finds the pipe the service's HTTP API listens on.
    /// </summary>
    [ImplementedBy(typeof(BackendAPIPipeResolver))]
    public interface IBackendAPIPipeResolver
    {
        Task<string> ResolvePipeAsync();

        /// <summary>
        /// Starts the service when it is stopped and may be started; throws otherwise.
        /// </summary>
        void EnsureServiceIsRunning();
    }
}
