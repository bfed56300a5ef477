/*
 * Turns user-supplied daemon JSON into the configuration file the Windows daemon is started with,
 * and returns the command-line arguments that point at it. Invalid or empty JSON is logged and
 * replaced by an empty object. The three containerd-related feature flags are set to the
 * snapshotter choice unless adminLocked and already present, the Windows daemon's named pipe is
 * ensured among the hosts, and the userland-proxy, pidfile and group keys are dropped. The result
 * overwrites the file at the configured path, creating its folder when needed.
 */
using System;
using System.IO;
using System.Linq;
using Docker.Core.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Docker.Core.WindowsDaemon
{
    public class WindowsDaemonJsonRewriter
    {
        public const string WindowsDaemonPipeName = "docker_engine_windows";
        private readonly string _jsonFilePath;
        private readonly ILogger _logger = new Logger(typeof(WindowsDaemonJsonRewriter));

        public WindowsDaemonJsonRewriter(string jsonFilePath)
        {
            _jsonFilePath = jsonFilePath;
        }

        public WindowsDaemonJsonRewriter() : this(Paths.WindowsServiceDaemonConfigFile)
        {
        }

        public string RewriteOptions(string daemonOptions, bool useContainerdSnapshotter, bool adminLocked = false)
        {
            // The group is supplied here on the command line, which is why the "group" key is
            // stripped from the JSON below.
            string userGroupOption = "-G \"docker-users\"";
            JObject daemonConfiguration = null;
            try
            {
                // Malformed or non-object input throws and is caught; empty input yields null.
                // Both cases end as an empty object on the next step.
                daemonConfiguration = JsonConvert.DeserializeObject<JObject>(daemonOptions);
            }
            catch (Exception e)
            {
                _logger.Warning($"Windows daemon configuration (${daemonOptions}) is invalid json: {e}");
            }

            daemonConfiguration = daemonConfiguration ?? new JObject();

            // A "features" value that is missing or not an object is replaced by a new object,
            // discarding the old value.
            var featuresObject = daemonConfiguration["features"] as JObject ?? new JObject();
            var containerdFeatureFlags = new[] { "embedded-containerd", "containerd-snapshotter", "buildkit" };
            foreach (var flagName in containerdFeatureFlags)
            {
                // adminLocked means the admin set the key on the host; their value wins and is not
                // overwritten, ensuring the running daemon always reflects what the admin chose.
                if (adminLocked && featuresObject.Property(flagName) != null)
                {
                    continue;
                }
                // For example, with useContainerdSnapshotter false and adminLocked false, all
                // three flags are written as false.
                featuresObject[flagName] = useContainerdSnapshotter;
            }

            daemonConfiguration["features"] = featuresObject;
            if (daemonConfiguration.TryGetValue("hosts", out JToken hosts))
            {
                var hostsArray = hosts as JArray;
                // The pipe address is matched case-insensitively against existing entries; other
                // hosts are kept and the pipe is appended only when absent.
                var pipeFound = hostsArray.Cast<JValue>().Any(jValue =>
                    string.Equals(@"npipe:////./pipe/" + WindowsDaemonPipeName, jValue.Value<string>(), StringComparison.InvariantCultureIgnoreCase));
                if (!pipeFound)
                {
                    hostsArray.Add(JToken.FromObject(@"npipe:////./pipe/" + WindowsDaemonPipeName));
                }
            }
            else
            {
                // With no "hosts" key the daemon listens only on the Windows daemon pipe.
                daemonConfiguration.Add("hosts", new JArray(@"npipe:////./pipe/" + WindowsDaemonPipeName));
            }

            daemonConfiguration.Remove("userland-proxy");

            // Let the service manager control the absolute pidfile path
            daemonConfiguration.Remove("pidfile");

            // The docker-users group is passed on the command line with the -G flag instead.
            daemonConfiguration.Remove("group");
            _logger.Info($"Windows daemon configuration: {daemonConfiguration}");

            // Ensures the parent folder exists; CreateDirectory does nothing when it already does.
            Directory.CreateDirectory(Path.GetDirectoryName(_jsonFilePath));
            // The JToken.ToString() implementation will automatically process the
            // JSON into multiline JSON format
            File.WriteAllText(_jsonFilePath, daemonConfiguration.ToString());
            // Returns the group flag followed by the quoted config path, e.g. -G "docker-users"
            // --config-file "<path>".
            return userGroupOption + " --config-file \"" + _jsonFilePath + "\"";
        }
    }
}
