/*
 * Checks proposed proxy settings against the current locked settings and returns a
 * ValidationResult.
 */
using Docker.ApiServices.Services.Resources;
using Docker.Core.Di;

namespace Docker.ApiServices.Services.SettingsServices
{
    [ImplementedBy(typeof(ProxyValidator))]
    public interface IProxyValidator
    {
        ValidationResult Validate(LockProxySettingsResource currentSettings, ProxySettingsResource newSettings);
    }
}
