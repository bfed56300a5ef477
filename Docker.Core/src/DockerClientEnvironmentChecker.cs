using System;
using System.Collections.Specialized;

namespace Docker.Core
{
    /// <summary>
    /// Finds the client variables that point the docker CLI away from the local engine.
    /// </summary>
    public class DockerClientEnvironmentChecker
    {
        private static readonly string[] ClientVariables = { "DOCKER_HOST", "DOCKER_CONTEXT", "DOCKER_TLS_VERIFY", "DOCKER_CERT_PATH" };

        private readonly ILogger _logger = new Logger(typeof(DockerClientEnvironmentChecker));

        /// <summary>
        /// Logs a warning for each client variable set in this process's environment.
        /// </summary>
        public void Check()
        {
            foreach (var name in ClientVariables)
            {
                var value = Environment.GetEnvironmentVariable(name);
                if (!string.IsNullOrEmpty(value))
                {
                    _logger.Warning($"{name} is set to \"{value}\": the docker CLI will not use the local engine unless it is unset");
                }
            }
        }

        /// <summary>
        /// Removes the client variables from a child process's environment.
        /// </summary>
        public void CleanEnvironment(StringDictionary environment)
        {
            foreach (var name in ClientVariables)
            {
                environment.Remove(name);
            }
        }
    }
}
