/*
 * Contract for a command that runs with the installer settings and returns an integer result code.
 */
using CommunityInstaller.Analytics;
namespace CommunityInstaller.Cmd
{
    interface ICommandHandler
    {
        int Run(InstallerSettings settings);
    }
}
