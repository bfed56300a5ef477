/*
 * Maps a JSON object's "state" and "enabled" keys onto two string properties.
 */
using Newtonsoft.Json;

namespace Docker.Core.GoBackend
{
    public class KubernetesState
    {
        [JsonProperty("state")]
        public string State { get; set; }
        /// <summary>
        /// Stored as raw text; nothing here converts it to a boolean.
        /// </summary>
        [JsonProperty("enabled")]
        public string Enabled { get; set; }
    }
}
