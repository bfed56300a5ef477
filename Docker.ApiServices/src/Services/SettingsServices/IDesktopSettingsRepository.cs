/*
 * Validates, reads and asynchronously saves desktop settings, with Get returning them wrapped in
 * their lock information.
 */
using System.Threading.Tasks;
using Docker.ApiServices.Services.Resources;
using Docker.Core.Di;

namespace Docker.ApiServices.Services.SettingsServices
{
    [ImplementedBy(typeof(DesktopSettingsRepository))]
    public interface IDesktopSettingsRepository
    {
        ValidationResult Validate(DesktopSettingsResource settings);

        LockDesktopSettingsResource Get();

        Task SetAsync(DesktopSettingsResource settings);
    }
}
