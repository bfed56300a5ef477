/*
 * Thin async pass-through that reads, saves and deletes daemon configuration JSON through the Go
 * backend client, keyed by container engine mode. Each method awaits a single client call and adds
 * no caching, validation or error handling, so backend exceptions reach the caller.
 */
using Docker.Core;
using Docker.Core.GoBackend;
using System.Threading.Tasks;

namespace Docker.ApiServices.DaemonConfig
{
    public class DaemonConfigLoader : IDaemonConfigLoader
    {
        private readonly IGoBackendClient _goBackendClient;

        private readonly ILogger _logger = new Logger(typeof(DaemonConfigLoader));

        public DaemonConfigLoader(IGoBackendClient goBackendClient)
        {
            _goBackendClient = goBackendClient;
        }

        public async Task Reset()
        {
            // Deletion is requested with ContainerEngineMode.Unknown rather than a mode chosen by
            // the caller.
            await _goBackendClient.DeleteDaemonConfigAsync(ContainerEngineMode.Unknown);
        }

        public async Task<string> GetAsync(ContainerEngineMode mode)
        {
            return await _goBackendClient.GetDaemonConfigAsync(mode);
        }

        public async Task SaveAsync(ContainerEngineMode mode, string json)
        {
            await _goBackendClient.SaveDaemonConfigAsync(mode, json);
        }
    }
}
