/*
 * Decides whether proposed WSL integration settings differ from the current ones. Distro lists are
 * compared as sorted sequences, with null treated as empty, and the default-distro flag must match
 * too.
 */
using System;
using System.Linq;
using Docker.ApiServices.Services.Resources;

namespace Docker.ApiServices.Services.SettingsServices
{
    public class WslIntegrationSettingsValidator : IWslIntegrationSettingsValidator
    {
        public ValidationResult Validate(LockWslIntegrationResource currentSettings, WslIntegrationResource newSettings)
        {
            var result = Enumerable.SequenceEqual(
                (currentSettings.Distros.Value ?? Array.Empty<string>()).OrderBy(s => s),
                (newSettings?.Distros ?? Array.Empty<string>()).OrderBy(s => s));

            // If there are other properties in the future, do not forget to add them here.
            result = result && currentSettings.EnableIntegrationWithDefaultWslDistro.Value == newSettings.EnableIntegrationWithDefaultWslDistro;

            // The change flag is the negation of the match. For example, current [b, a] and new
            // [a, b] with the same flag report no change.
            return new ValidationResult("WslIntegration", !result, Enumerable.Empty<string>());
        }
    }
}
