/*
 * Plain data classes that Newtonsoft.Json maps to and from a nested JSON object with "proxy" and
 * "windowsContainers" sections, each property taking its JSON key from its JsonProperty attribute.
 */
using Newtonsoft.Json;

namespace Docker.Core.WindowsDaemon
{
    public class AdminSettings
    {
        [JsonProperty("proxy")]
        public Proxy Proxy { get; set; }

        [JsonProperty("windowsContainers")]
        public WindowsContainers WindowsContainers { get; set; }
    }

    public class Proxy
    {
        [JsonProperty("locked")]
        public bool Locked { get; set; }

        /// <summary>
        /// An int cannot be null, so a missing key leaves this at 0.
        /// </summary>
        [JsonProperty("windowsDockerdPort")]
        public int WindowsDockerdPort { get; set; }
    }

    public class WindowsContainers
    {
        [JsonProperty("dockerDaemonOptions")]
        public DockerDaemonOptions DockerDaemonOptions { get; set; }
    }

    public class DockerDaemonOptions
    {
        [JsonProperty("locked")]
        public bool Locked { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
