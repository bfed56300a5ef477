/*
 * Contract for async get, validate and save of daemon configuration JSON, implemented by
 * DaemonConfigRepository.
 */
using Docker.Core;
using System.Threading.Tasks;

namespace Docker.ApiServices.Services.SettingsServices
{
    [Core.Di.ImplementedBy(typeof(DaemonConfigRepository))]
    public interface IDaemonConfigRepository
    {
        Task<ValidationResult> Validate(string settings);
        Task<string> GetAsync();
        Task SetAsync(string settings);
    }
}
