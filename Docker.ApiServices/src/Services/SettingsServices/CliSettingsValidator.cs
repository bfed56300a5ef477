/*
 * Reports a change when the requested Experimental or UseCloudCli value differs from the current
 * one; the lock flags on the current values are not consulted, and the result is always marked
 * successful.
 */
using Docker.ApiServices.Services.Resources;

namespace Docker.ApiServices.Services.SettingsServices
{
    public class CliSettingsValidator : ICliSettingsValidator
    {
        private const string Group = "Cli";

        public ValidationResult Validate(LockCliSettingsResource currentSettings,
            CliSettingsResource newSettings)
        {
            var hasChanges = currentSettings.Experimental.Value != newSettings.Experimental
                || !(currentSettings.UseCloudCli.Value == newSettings.UseCloudCli);

            return new ValidationResult(Group, hasChanges, null)
            {
                IsSuccess = true // Validation always succeeds
            };
        }
    }
}
