/*
 * Exposes WSL integration settings to the API layer. It reads them from the settings loader as
 * lockable values that are never locked, and hands proposed values to the validator together with
 * the current ones. Saving sorts the distro list, writes both values through the loader, and then
 * raises a change event on the mediator.
 */
using System;
using System.Linq;
using Docker.Core;

namespace Docker.ApiServices.Services.SettingsServices
{
    public class WslIntegrationSettingsRepository : IWslIntegrationSettingsRepository
    {
        private readonly ISettingsLoader _settingsLoader;
        private readonly IWslIntegrationSettingsValidator _validator;
        private readonly Mediator<WslIntegrationSettingsChanged> _wslIntegrationSettingsMediator;

        public WslIntegrationSettingsRepository(
            ISettingsLoader settingsLoader,
            IWslIntegrationSettingsValidator validator,
            Mediator<WslIntegrationSettingsChanged> wslIntegrationSettingsMediator)
        {
            _settingsLoader = settingsLoader;
            _validator = validator;
            _wslIntegrationSettingsMediator = wslIntegrationSettingsMediator;
        }

        /// <summary>
        /// A null distro list from the loader is returned as an empty array, and neither value is
        /// ever reported as locked.
        /// </summary>
        public Resources.LockWslIntegrationResource Get()
        {
            var settings = _settingsLoader.Get();
            return new Resources.LockWslIntegrationResource
            {
                Distros = new Resources.LockSetting<string[]>(
                    settings.IntegratedWslDistros ?? Array.Empty<string>(), 
                    false, 
                    null),
                EnableIntegrationWithDefaultWslDistro = new Resources.LockSetting<bool>(
                    settings.EnableIntegrationWithDefaultWslDistro, 
                    false)
            };
        }

        public ValidationResult Validate(Resources.WslIntegrationResource settings)
        {
            var currentSettings = Get();
            return _validator.Validate(currentSettings, settings);
        }

        public void Set(Resources.WslIntegrationResource settings)
        {
            // A null request or a null distro list becomes an empty list. Array.Sort then reorders
            // the caller's own array in place.
            var distroList = settings?.Distros ?? Array.Empty<string>();
            // distroList order does not happen in the UI.
            // make the order deterministic here since order matters for comparison with current settings.
            Array.Sort(distroList);

            // Push the changes to setting/mediator
            _settingsLoader.SaveChanges(s =>
            {
                // ToArray stores a copy, so the saved list does not share an array with the one
                // raised in the event.
                s.IntegratedWslDistros = distroList.ToArray();
                s.EnableIntegrationWithDefaultWslDistro = settings.EnableIntegrationWithDefaultWslDistro;
            });

            // Raised only after SaveChanges returns, carrying the same sorted list that was
            // written.
            _wslIntegrationSettingsMediator.Raise(
                new WslIntegrationSettingsChanged
                {
                    Distros = distroList,
                    EnableIntegrationWithDefaultWslDistro = settings.EnableIntegrationWithDefaultWslDistro,
                });
        }
    }
}
