/*
 * Reads whether Windows uses a light theme and publishes a ThemeChanged message at start and on
 * changes to the Personalize registry key.
 */
using Docker.Core;
using Microsoft.Win32;

namespace Docker.Systray
{
    public class ThemeWatcher
    {
        public ThemeWatcher(Mediator<ThemeChanged> themeChangedMediator)
        {
            _themeChangedMediator = themeChangedMediator;
        }

        public void Start()
        {
            // Notifying first gives subscribers the current theme before any change occurs.
            NotifyTheme(); // get theme on launch
            RegistryWatcher.HandleRegistryKeyChange(ThemeKey, NotifyTheme);
        }

        private void NotifyTheme()
        {
            var key = @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Themes\Personalize";
            // A missing value yields the default 0 and a missing key yields null, also mapped to
            // 0, so both are reported as dark.
            var value = (int)(Registry.GetValue(key, "SystemUsesLightTheme", 0) ?? 0);

            _themeChangedMediator.Raise(new ThemeChanged { Dark = (value == 0) });
        }

        /// <summary>
        /// Same key as in NotifyTheme but without the hive prefix; this is the form passed to the
        /// watcher.
        /// </summary>
        private const string ThemeKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Themes\Personalize";
        private readonly Mediator<ThemeChanged> _themeChangedMediator;
    }
}
