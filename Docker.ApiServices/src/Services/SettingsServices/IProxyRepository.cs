/*
 * Validates, reads and saves proxy settings, with Get returning them together with their lock
 * information.
 */
using Docker.ApiServices.Services.Resources;
using Docker.Core.Di;

namespace Docker.ApiServices.Services.SettingsServices
{
    [ImplementedBy(typeof(ProxyRepository))]
    public interface IProxyRepository
    {
        ValidationResult Validate(ProxySettingsResource settings);

        LockProxySettingsResource Get();

        void Set(ProxySettingsResource settings);
    }
}
