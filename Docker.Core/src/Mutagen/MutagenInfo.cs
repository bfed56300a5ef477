/*
 * Holds the VM cache size read from the JSON property vmCacheSize.
 */
using Newtonsoft.Json;

namespace Docker.Core.Mutagen
{
    public class MutagenInfo
    {
        [JsonProperty("vmCacheSize")]
        public long VmCacheSize { get; set; }
    }
}
