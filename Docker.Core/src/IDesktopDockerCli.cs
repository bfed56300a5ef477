using Docker.Core.Di;

namespace Docker.Core
{
    [ImplementedBy(typeof(DesktopDockerCli))]
    public interface IDesktopDockerCli
    {
        /// <summary>
        /// Runs a docker CLI command against the local engine.
        /// </summary>
        Cmd.ProcessExecutionInfo Run(string command);
    }
}
