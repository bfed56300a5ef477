using System.Collections.Generic;
using Newtonsoft.Json;

namespace Docker.Core
{
    /// <summary>
    /// The JSON text of a daemon.json configuration.
    /// </summary>
    public class DaemonOptions
    {
        public DaemonOptions(string json)
        {
            Json = json;
        }

        public string Json { get; set; }

        /// <summary>
        /// The value of a top-level key; throws KeyNotFoundException when the key is absent.
        /// </summary>
        public object GetKey(string key)
        {
            return JsonConvert.DeserializeObject<Dictionary<string, object>>(Json)[key];
        }
    }
}
