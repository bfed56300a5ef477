/*
 * JSON shape for one usage record. Deserialisation fails when command is missing or null, while
 * context and count are optional.
 */
using Newtonsoft.Json;

namespace Docker.ApiServices.Analytics
{
    public class Usage
    {
        [JsonProperty("command", Required = Required.Always)]
        public string Command { get; set; }

        [JsonProperty("context")]
        public string Context { get; set; }

        [JsonProperty("count")]
        public int Count { get; set; }
    }
}
