using Newtonsoft.Json;

namespace Docker.ApiServices.Analytics
{
    /// <summary>
    /// One measured duration, in milliseconds, reported under a name.
    /// </summary>
    public class Timing
    {
        [JsonProperty("name", Required = Required.Always)]
        public string Name { get; set; }

        [JsonProperty("duration")]
        public long Duration { get; set; }
    }
}
