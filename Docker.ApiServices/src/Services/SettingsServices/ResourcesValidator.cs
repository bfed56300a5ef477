/*
 * Compares the five resource fields of a proposal with the current snapshot under the "Resources"
 * group. The shared lockedChanges list and each field's name are passed to every Compare call. The
 * non-short-circuit |= keeps all five comparisons running even after one reports a change.
 */
using System.Collections.Generic;

namespace Docker.ApiServices.Services.SettingsServices
{
    public class ResourcesValidator : IResourcesValidator
    {
        public ValidationResult Validate(Resources.LockResourcesSettingsResource currentSettings, Resources.ResourcesSettingsResource newSettings)
        {
            var lockedChanges = new List<string>();
            var areChanged = currentSettings.Cpus.Compare(newSettings.Cpus, lockedChanges, nameof(Resources.LockResourcesSettingsResource.Cpus));
            areChanged |= currentSettings.DataFolder.Compare(newSettings.DataFolder, lockedChanges, nameof(Resources.LockResourcesSettingsResource.DataFolder));
            // DiskSizeMiB is a LockDiskSizeSettingsResource rather than a LockSetting. Only the
            // proposed size is passed to it, and the Used figure is not compared.
            areChanged |= currentSettings.DiskSizeMiB.Compare(newSettings.DiskSizeMiB, lockedChanges, nameof(Resources.LockResourcesSettingsResource.DiskSizeMiB));
            areChanged |= currentSettings.MemoryMiB.Compare(newSettings.MemoryMiB, lockedChanges, nameof(Resources.LockResourcesSettingsResource.MemoryMiB));
            areChanged |= currentSettings.SwapMiB.Compare(newSettings.SwapMiB, lockedChanges, nameof(Resources.LockResourcesSettingsResource.SwapMiB));

            return new ValidationResult(nameof(SettingsValidationResult.Resources), areChanged, lockedChanges);
        }
    }
}
