using Docker.Core;
using Docker.Installer.Features;

namespace Docker.Installer
{
    /// <summary>
    /// Derives settings for follow-up runs from the ones the installer was started with. Setting
    /// objects are shared with the original, not copied.
    /// </summary>
    public class InstallerSettingsGenerator
    {

        /// <summary>
        /// Generates the InstallerSettings to reinstall Docker Desktop based off the customer's
        /// existing installer settings. Keeps the same global overrides and UI settings
        /// </summary>
        public InstallerSettings GenerateDownloadedUpdaterSettings(InstallerSettings originSettings)
        {
            // An empty InstallSettings means no package is set, so ToFlags writes no "-package",
            // and reparsing those flags as Install would throw in FindPackage.
            var installSettings = new InstallSettings();
            return new InstallerSettings(Command.Install, originSettings.GlobalOverrides, originSettings.UISettings, installSettings);
        }
        
        /// <summary>
        /// Generates the correct InstallerSettings to uninstall Docker Desktop based off the customer's
        /// existing installer settings. Keeps the same global overrides
        /// </summary>
        public InstallerSettings GenerateUninstallSettings(InstallerSettings originSettings)
        {
            // UI settings are not carried over, so the uninstall runs with default UI settings,
            // neither quiet nor auto-confirmed.
            return new InstallerSettings(Command.Uninstall, originSettings.GlobalOverrides);
        }
    }
}
