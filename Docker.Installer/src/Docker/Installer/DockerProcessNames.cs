using System.Collections.Generic;

namespace Docker.Installer
{
    /// <summary>
    /// Names (without ".exe") of the processes an installation runs, stopped before files are
    /// replaced.
    /// </summary>
    internal static class DockerProcessNames
    {
        public static IEnumerable<string> All { get; } = new[]
        {
            "Docker Desktop",
            "com.docker.backend",
            "com.docker.build",
            "com.docker.dev-envs",
            "com.docker.proxy",
            "com.docker.vpnkit",
        };
    }
}
