/*
 * Entry point for one installer command; Run returns the exit code.
 */
namespace Docker.Installer.Cmd
{
    public interface ICommandHandler
    {
        int Run(InstallerSettings settings);
    }
}
