using System.Collections.Generic;
using Docker.ApiServices.Services.Resources;

namespace Docker.ApiServices.Services.SettingsServices
{
    public class DesktopSettingsValidator : IDesktopSettingsValidator
    {
        public ValidationResult Validate(LockDesktopSettingsResource currentSettings, DesktopSettingsResource newSettings)
        {
            var modifiedFields = new List<string>();
            // Non-short-circuit | so every Compare runs and modifiedFields collects all changed
            // fields, not just the first.
            var isValid = currentSettings.AnalyticsEnabled.Compare(newSettings.AnalyticsEnabled, modifiedFields, nameof(newSettings.AnalyticsEnabled))
                          | currentSettings.AutoStart.Compare(newSettings.AutoStart, modifiedFields, nameof(newSettings.AutoStart))
                          | currentSettings.BackupData.Compare(newSettings.BackupData, modifiedFields, nameof(newSettings.BackupData))
                          | currentSettings.CheckForUpdates.Compare(newSettings.CheckForUpdates, modifiedFields, nameof(newSettings.CheckForUpdates))
                          | currentSettings.ExportInsecureDaemon.Compare(newSettings.ExportInsecureDaemon, modifiedFields, nameof(newSettings.ExportInsecureDaemon))
                          | currentSettings.UseCredentialHelper.Compare(newSettings.UseCredentialHelper, modifiedFields, nameof(newSettings.UseCredentialHelper))
                          | currentSettings.WslEngineEnabled.Compare(newSettings.WslEngineEnabled, modifiedFields, "Engine");

            return new ValidationResult("Desktop", isValid, modifiedFields);
        }
    }
}
