/*
 * Shows a one-time deprecation confirmation on older Windows builds and records in settings that
 * it was shown. The OS build string is parsed once at construction. CheckForDeprecation compares
 * the parsed build with 15063 and checks a persisted flag before showing the box.
 */
using Docker.Core;
using Docker.WPF;

namespace Docker
{
    internal class AppStartupMessages
    {
        private readonly ISettingsLoader _settingsLoader;
        private readonly IDeprecateMessageBox _messageBox;
        private readonly int _osBbuildNumber;

        public AppStartupMessages(ISettingsLoader settingsLoader, IDeprecateMessageBox messageBox, IWindowsOsInfo windowsOsInfo) :
            this(settingsLoader, messageBox, windowsOsInfo.BuildNumber)
        {
        }

        private AppStartupMessages(ISettingsLoader settingsLoader, IDeprecateMessageBox messageBox, string osBuildNumber)
        {
            _settingsLoader = settingsLoader;
            _messageBox = messageBox;
            // An unparsable build string leaves the field at 0, which passes the build check, so
            // the message can still appear; "17134" skips the message and "14393" does not.
            int.TryParse(osBuildNumber, out _osBbuildNumber);
        }

        public static AppStartupMessages GetTestInstance(ISettingsLoader settingsLoader, IDeprecateMessageBox messageBox, string osBuildNumber)
        {
            return new AppStartupMessages(settingsLoader, messageBox, osBuildNumber);
        }

        public void CheckForDeprecation()
        {
            // We want to allow testing of 14342, but actually our building moved to 14393.0 so let's limit the check to build version 15063.
            if (_osBbuildNumber > 15063)
            {
                return;
            }

            var settings = _settingsLoader.Get();
            if (!settings.Displayed15063Deprecation)
            {
                _messageBox.ShowConfirm(_osBbuildNumber);
                // The flag is saved right after the box is shown, so later starts skip it.
                _settingsLoader.SaveChanges(s => s.Displayed15063Deprecation = true);
            }
        }
    }
}
