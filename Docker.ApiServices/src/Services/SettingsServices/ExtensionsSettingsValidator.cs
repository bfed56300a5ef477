/*
 * Lists the names of ExtensionsResource properties whose values differ between the current and
 * proposed settings.
 */
using System.Linq;
using System.Reflection;
using Docker.ApiServices.Services.Resources;
using Docker.Core;

namespace Docker.ApiServices.Services.SettingsServices
{
    public class ExtensionsSettingsValidator : IExtensionsSettingsValidator
    {
        public ValidationResult Validate(ExtensionsResource currentSettings, ExtensionsResource newSettings)
        {
            // Every public instance property is compared, so switching only Enabled from true to
            // false yields ["Enabled"], and no change yields an empty array rather than null.
            var modifiedSettings = typeof(ExtensionsResource)
                .GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where((p) => !p.GetValue(currentSettings).Equals(p.GetValue(newSettings)))
                .Select(p => p.Name)
                .ToArray();

            return new ValidationResult("Extensions", modifiedSettings, true);
        }
    }
}
