/*
 * Reads network settings and updates them asynchronously from a set of values.
 */
using System.Threading.Tasks;
using Docker.Core.Di;

namespace Docker.ApiServices.Services
{
    [ImplementedBy(typeof(NetworkService))]
    public interface INetworkService
    {
        NetworkSettings Get();
        Task UpdateAsync(NetworkSettingsValues settingsValues);
    }
}
