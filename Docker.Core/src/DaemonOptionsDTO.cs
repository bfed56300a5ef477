/*
 * Maps daemon options to and from JSON under the daemon's hyphenated key names.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Docker.Core {
  class DaemonOptionsDTO {
    [JsonProperty("registry-mirrors")]
    public List<string> RegistryMirrors;
    [JsonProperty("insecure-registries")]
    public List<string> InsecureRegistries;
    [JsonProperty("debug")]
    public bool Debug;
    [JsonProperty("experimental")]
    public bool Experimental;
    /// <summary>
    /// A null Features dictionary is left out of serialized output and not written as null.
    /// </summary>
    [JsonProperty("features", NullValueHandling = NullValueHandling.Ignore)]
    public Dictionary<string, bool> Features;
  }
}
