/*
 * Decides whether incoming desktop settings differ from the current lock-annotated ones and which
 * locked fields they touch. Each field's LockSetting.Compare receives the new value, a shared list
 * and a name, and returns a bool. The combined bool and the list together form the "Desktop"
 * result.
 */
using System.Collections.Generic;
using Docker.ApiServices.Services.Resources;

namespace Docker.ApiServices.Services.SettingsServices
{
    public class DesktopSettingsValidator : IDesktopSettingsValidator
    {
        public ValidationResult Validate(LockDesktopSettingsResource currentSettings, DesktopSettingsResource newSettings)
        {
            // Passed to all seven Compare calls, any of which may add a field name to it.
            var lockedChanges = new List<string>();
            // Non-short-circuit | so every Compare runs and lockedChanges collects all changed
            // locked fields, not just the first.
            var areChanged = currentSettings.AnalyticsEnabled.Compare(newSettings.AnalyticsEnabled, lockedChanges, nameof(newSettings.AnalyticsEnabled))
                          | currentSettings.AutoStart.Compare(newSettings.AutoStart, lockedChanges, nameof(newSettings.AutoStart))
                          | currentSettings.BackupData.Compare(newSettings.BackupData, lockedChanges, nameof(newSettings.BackupData))
                          | currentSettings.CheckForUpdates.Compare(newSettings.CheckForUpdates, lockedChanges, nameof(newSettings.CheckForUpdates))
                          | currentSettings.ExportInsecureDaemon.Compare(newSettings.ExportInsecureDaemon, lockedChanges, nameof(newSettings.ExportInsecureDaemon))
                          | currentSettings.UseCredentialHelper.Compare(newSettings.UseCredentialHelper, lockedChanges, nameof(newSettings.UseCredentialHelper))
                          | currentSettings.WslEngineEnabled.Compare(newSettings.WslEngineEnabled, lockedChanges, "Engine");

            // areChanged is true when at least one Compare returned true. The WSL field is
            // reported under the name Engine, not its property name.
            return new ValidationResult("Desktop", areChanged, lockedChanges);
        }
    }
}
