/*
 * JSON request body whose build is required; absent or null build fails deserialization.
 */
using Newtonsoft.Json;

namespace Docker.HttpApi.Controllers
{
    public class SkipRequest
    {
        [JsonProperty("build", Required = Required.Always)]
        public string Build { get; set; }
    }
}
