/*
 * Declares restoring mounts asynchronously, starting without a resync, stopping, and triggering an
 * agent restart.
 */
using Docker.Core.Di;
using System.Threading.Tasks;

namespace Docker
{
    [ImplementedBy(typeof(WslIntegrationService))]
    public interface IWslIntegrationService
    {
        Task RestoreMountsAsync();

        void StartWithoutResync();

        void Stop();

        void TriggerAgentRestart();
    }
}
