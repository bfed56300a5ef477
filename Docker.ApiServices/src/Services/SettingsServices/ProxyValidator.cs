/*
 * Compares the four proxy fields of a proposal with the current snapshot under the "Proxy" group.
 * The fields share one lock, so when the lock is on, every field that changed is listed as a
 * locked change.
 */
using System.Collections.Generic;

namespace Docker.ApiServices.Services.SettingsServices
{
    public class ProxyValidator : IProxyValidator
    {
        public ValidationResult Validate(Resources.LockProxySettingsResource currentSettings, Resources.ProxySettingsResource newSettings)
        {
            var lockedChanges = new List<string>();
            var areChanged = currentSettings.Exclude.Compare(newSettings.Exclude, lockedChanges, nameof(Resources.LockProxySettingsResource.Exclude));
            areChanged |= currentSettings.Http.Compare(newSettings.Http, lockedChanges, nameof(Resources.LockProxySettingsResource.Http));
            areChanged |= currentSettings.Https.Compare(newSettings.Https, lockedChanges, nameof(Resources.LockProxySettingsResource.Https));
            areChanged |= currentSettings.Mode.Compare(newSettings.Mode, lockedChanges, nameof(Resources.LockProxySettingsResource.Mode));

            return new ValidationResult(nameof(SettingsValidationResult.Proxy), areChanged, lockedChanges);
        }
    }
}
