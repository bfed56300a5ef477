/*
 * Declares asynchronous retrieval of all WSL distros; DI resolves it to WslDistroInfoProvider.
 */
using Docker.Core.Di;

namespace Docker.ApiServices.WSL2
{
    [ImplementedBy(typeof(WslDistroInfoProvider))]
    public interface IWslDistroInfoProvider
    {
        System.Threading.Tasks.Task<System.Collections.Generic.IEnumerable<WslDistro>> GetAllWslDistrosAsync();
    }
}
