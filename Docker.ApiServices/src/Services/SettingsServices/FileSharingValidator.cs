/*
 * Decides whether a proposed file-sharing list differs from the current one. A different count, a
 * current path that is absent from the proposal, or a changed cached flag counts as a change. A
 * change is reported as blocked for the whole group when the current setting is locked.
 */
using System;
using Docker.ApiServices.Services.Resources;

namespace Docker.ApiServices.Services.SettingsServices
{
    public class FileSharingValidator : IFileSharingValidator
    {
        private const string Group = "FileSharing";

        public ValidationResult Validate(LockSetting<LockFileSharingSettingsResource[]> currentSettings, FileSharingResource[] newSettings)
        {
            if (currentSettings.Value.Length != newSettings.Length)
            {
                return new ValidationResult(Group, true, currentSettings.Locked ? new[] {Group} : null);
            }

            foreach (var currentSetting in currentSettings.Value)
            {
                // Paths are matched by exact string equality and are not canonicalized, unlike the
                // paths Set stores.
                var newSetting = Array.Find(newSettings, a => a.Path == currentSetting.Path);
                if (newSetting == null || newSetting.Cached != currentSetting.Cached)
                {
                    return new ValidationResult(Group, true, currentSettings.Locked ? new[] {Group} : null);
                }
            }

            return new ValidationResult(Group, false, null);
        }
    }
}
