/*
 * Runs the docker client from the bin symlink folder against the local engine's named pipe, with
 * an environment cleaned by DockerClientEnvironmentChecker.
 */
using System.Diagnostics;

namespace Docker.Core {
  public class DesktopDockerCli : IDesktopDockerCli {
    private readonly IDynamicPaths _dynamicPaths;
    private readonly ICmd _cmd;
    private readonly DockerClientEnvironmentChecker _environmentChecker;

    public DesktopDockerCli(IDynamicPaths dynamicPaths, ICmd cmd, DockerClientEnvironmentChecker environmentChecker) {
      _cmd = cmd;
      _dynamicPaths = dynamicPaths;
      _environmentChecker = environmentChecker;
    }

    public Cmd.ProcessExecutionInfo Run(string command, int timeout) {
      // The -H flag points the client at the docker_engine named pipe; the process-options
      // callback lets the checker edit the child's environment variables before start.
      return _cmd.Run(_dynamicPaths.GetDockerExe(), $"-H npipe:////./pipe/docker_engine {command}", timeout, new Cmd.ProcessOptions((ProcessStartInfo psi) => _environmentChecker.CleanEnvironment(psi.EnvironmentVariables)));
    }

    public Cmd.ProcessExecutionInfo Run(string command) {
      // A timeout of 0 is passed to ICmd.Run unchanged; its meaning is decided there.
      return Run(command, 0);
    }
  }
}
