/*
 * Turns the WSL backend on or off asynchronously. Implemented by WSLBackendSwitcher.
 */
using System.Threading.Tasks;
using Docker.Core.Di;

namespace Docker.ApiServices.Services.SettingsServices
{
    [ImplementedBy(typeof(WSLBackendSwitcher))]
    public interface IWSLBackendSwitcher
    {
        Task EnableAsync();
        Task DisableAsync();
    }
}
