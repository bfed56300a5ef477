/*
 * JSON request body whose path is required; absent or null path fails deserialization.
 */
using Newtonsoft.Json;

namespace Docker.HttpApi.Controllers
{
    public class PromptRequest
    {
        [JsonProperty("path", Required = Required.Always)]
        public string Path { get; set; }
    }
}
