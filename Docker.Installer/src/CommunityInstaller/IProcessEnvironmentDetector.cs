/*
 * Declares an administrator check and two relaunch operations that take installer settings; one
 * also gets the existing installation.
 */
using CommunityInstaller.Stubs;

namespace CommunityInstaller
{
    interface IProcessEnvironmentDetector
    {
        bool IsAdministrator { get; }

        int RelaunchAsAdmin(InstallerSettings settings);

        bool RelaunchFromTemp(InstallerSettings settings, ExistingInstallation installation);
    }
}
