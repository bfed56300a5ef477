/*
 * Validates, reads and saves the file sharing list. Get returns the whole array inside one
 * LockSetting, and each entry is its own locked resource.
 */
using Docker.ApiServices.Services.Resources;
using Docker.Core.Di;

namespace Docker.ApiServices.Services.SettingsServices
{
    [ImplementedBy(typeof(FileSharingRepository))]
    public interface IFileSharingRepository
    {
        ValidationResult Validate(FileSharingResource[] settings);

        LockSetting<LockFileSharingSettingsResource[]> Get();

        void Set(FileSharingResource[] settings);
    }
}
