/*
 * Reads settings together with their locks, and saves new settings asynchronously, returning the
 * resulting locked view.
 */
using System.Threading.Tasks;
using Docker.ApiServices.Services.Resources;
using Docker.Core;
using Docker.Core.Di;

namespace Docker.ApiServices.Services
{
    [ImplementedBy(typeof(SettingsService))]
    public interface ISettingsService
    {
        LockSettingsResource Get();

        Task<LockSettingsResource> SetAsync(SettingsResource settings);
    }
}
