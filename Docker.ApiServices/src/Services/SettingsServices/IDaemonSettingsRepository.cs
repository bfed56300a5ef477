/*
 * Validates, reads and saves daemon settings, which are passed as a raw string, with Get returning
 * the locked view.
 */
using Docker.ApiServices.Services.Resources;
using Docker.Core.Di;

namespace Docker.ApiServices.Services.SettingsServices
{
    [ImplementedBy(typeof(DaemonSettingsRepository))]
    public interface IDaemonSettingsRepository
    {
        ValidationResult Validate(string settings);

        LockDaemonSettingsResource Get();

        void Set(string settings);
    }
}
