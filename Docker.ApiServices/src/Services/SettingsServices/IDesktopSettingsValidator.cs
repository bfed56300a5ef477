/*
 * Compares proposed desktop settings with the current locked ones and reports the outcome as a
 * ValidationResult.
 */
using Docker.ApiServices.Services.Resources;
using Docker.Core.Di;

namespace Docker.ApiServices.Services.SettingsServices
{
    [ImplementedBy(typeof(DesktopSettingsValidator))]
    public interface IDesktopSettingsValidator
    {
        ValidationResult Validate(LockDesktopSettingsResource currentSettings, DesktopSettingsResource newSettings);
    }
}
