/*
 * Holds Docker CLI configuration as a JSON string and reads single settings from it on demand.
 * Constructors either build a default document or take existing JSON or a dictionary. Every
 * property re-parses Json through GetAsDictionary, so changes to the field show on the next read.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Docker.Core {
  public class CliOptions {
    public string Json;
    const string DefaultStackOrchestrator = "swarm";

    public CliOptions(bool experimentalEnabled) {
      var json = new Dictionary<string, object> {
        { "stackOrchestrator", DefaultStackOrchestrator },
        { "credsStore", "desktop" }
      };

      if(experimentalEnabled) {
        json["experimental"] = "enabled";
      }

      Json = JsonConvert.SerializeObject(json);
    }

    public CliOptions(string options) {
      Json = options;
    }

    public CliOptions(CliOptions options) {
      Json = options.Json;
    }

    public CliOptions(Dictionary<string, object> options) {
      Json = JsonConvert.SerializeObject(options);
    }

    /// <summary>
    /// The cast is a plain unboxing cast, so the stored value's type must match T; a missing key
    /// returns defaultValue, whereas GetKey below throws for one.
    /// </summary>
    T ReadKey<T>(string name, T defaultValue) => GetAsDictionary().TryGetValue(name, out var v) ? (T)v : defaultValue;
    public object GetKey(string name) => GetAsDictionary()[name];

    public Dictionary<string, object> GetAsDictionary() {
      try {
        return JsonConvert.DeserializeObject<Dictionary<string, object>>(Json) ?? new Dictionary<string, object>();
      } catch {
        return new Dictionary<string, object>();
      }
    }

    public Dictionary<string, object> Auths {
      get {
        // Nested objects deserialize as JToken, so auths is read as one; an absent or empty object
        // gives an empty dictionary.
        JToken auths = ReadKey<JToken>("auths", null);
        return auths == null || !auths.HasValues ? new Dictionary<string, object>() : auths.ToObject<Dictionary<string, object>>();
      }
    }

    public string CredStore {
      get {
        return ReadKey("credsStore", "");
      }
    }

    public string StackOrchestrator {
      get => ReadKey("stackOrchestrator", DefaultStackOrchestrator);
    }

    /// <summary>
    /// Only the exact string "enabled" counts; a missing key reads as "disabled".
    /// </summary>
    public bool Experimental => ReadKey("experimental", "disabled") == "enabled";
  }
}
