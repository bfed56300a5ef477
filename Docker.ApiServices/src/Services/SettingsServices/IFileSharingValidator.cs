/*
 * Checks a new file sharing array against the current locked list and returns a ValidationResult.
 */
using Docker.ApiServices.Services.Resources;
using Docker.Core.Di;

namespace Docker.ApiServices.Services.SettingsServices
{
    [ImplementedBy(typeof(FileSharingValidator))]
    public interface IFileSharingValidator
    {
        ValidationResult Validate(
            LockSetting<LockFileSharingSettingsResource[]> currentSettings,
            FileSharingResource[] newSettings);
    }
}
