/*
 * Declares the WSL distribution listing contract, bound by default to WslDistroInfoProvider.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Docker.Core.Di;

namespace Docker.ApiServices.Services.SettingsServices
{
    [ImplementedBy(typeof(WslDistroInfoProvider))]
    public interface IWslDistroInfoProvider
    {
        Task<IEnumerable<WslDistro>> GetAllWslDistrosAsync();
    }
}
