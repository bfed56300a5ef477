/*
 * Validates, reads and saves CLI settings. Get returns the locked view, and the save runs
 * asynchronously through CliSettingsRepository.
 */
using System.Threading.Tasks;
using Docker.ApiServices.Services.Resources;
using Docker.Core.Di;

namespace Docker.ApiServices.Services.SettingsServices
{
    [ImplementedBy(typeof(CliSettingsRepository))]
    public interface ICliSettingsRepository
    {
        ValidationResult Validate(CliSettingsResource settings);

        LockCliSettingsResource Get();

        Task SetAsync(CliSettingsResource settings);
    }
}
