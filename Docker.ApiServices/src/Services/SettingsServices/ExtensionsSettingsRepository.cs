/*
 * Maps the three extension flags between the shared settings object from ISettingsLoader and
 * ExtensionsResource. Get copies them out, Set writes them back inside one SaveChanges callback,
 * and Validate diffs a proposed resource against a fresh Get. A new flag must be added to both Get
 * and Set by hand, while the validator picks up new resource properties on its own through
 * reflection.
 */
using Docker.ApiServices.Services.Resources;
using Docker.Core;

namespace Docker.ApiServices.Services.SettingsServices
{
    public class ExtensionsSettingsRepository : IExtensionsSettingsRepository
    {
        private readonly ISettingsLoader _settingsLoader;
        private readonly IExtensionsSettingsValidator _validator;

        public ExtensionsSettingsRepository(
            ISettingsLoader settingsLoader,
            IExtensionsSettingsValidator validator)
        {
            _settingsLoader = settingsLoader;
            _validator = validator;
        }

        public ExtensionsResource Get()
        {
            var settings = _settingsLoader.Get();

            // ShowSystemContainers maps to the settings field ShowExtensionsSystemContainers; the
            // other two names match.
            return new ExtensionsResource
            {
                Enabled = settings.ExtensionsEnabled,
                OnlyMarketplaceExtensions = settings.OnlyMarketplaceExtensions,
                ShowSystemContainers = settings.ShowExtensionsSystemContainers
            };
        }

        public ValidationResult Validate(ExtensionsResource settings)
        {
            var currentSettings = Get();

            return this._validator.Validate(currentSettings, settings);
        }

        public void Set(ExtensionsResource settings)
        {
            _settingsLoader.SaveChanges(s =>
            {
                s.ExtensionsEnabled = settings.Enabled;
                s.OnlyMarketplaceExtensions = settings.OnlyMarketplaceExtensions;
                s.ShowExtensionsSystemContainers = settings.ShowSystemContainers;
            });
        }
    }
}
