/*
 * JSON response describing update state: updateAvailableTime and updateStatus are required, while
 * targetVersion, targetBuild and highlights are optional.
 */
using Newtonsoft.Json;

namespace Docker.HttpApi.Controllers
{
    public class UpdateStateResponse
    {
        [JsonProperty("updateAvailableTime", Required = Required.Always)]
        public long UpdateAvailableTime { get; set; }

        /// <summary>
        /// Required.Always also holds on serialization, so a null UpdateStatus makes writing this
        /// response throw.
        /// </summary>
        [JsonProperty("updateStatus", Required = Required.Always)]
        public string UpdateStatus { get; set; }

        [JsonProperty("targetVersion")]
        public string TargetVersion { get; set; }

        [JsonProperty("targetBuild")]
        public string TargetBuild { get; set; }

        [JsonProperty("highlights")]
        public string Highlights { get; set; }
    }
}
