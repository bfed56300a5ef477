/*
 * Reads component version strings and build metadata from componentsVersion.json in the resources
 * folder and exposes each as a read-only property. Loading happens once, in the constructor. If
 * opening or parsing the file throws, the message is logged as a warning and the values fall back
 * to the empty defaults of ComponentVersionsData.
 */
using Newtonsoft.Json;
using System.IO;

namespace Docker.Core {
  public class ComponentVersions : IComponentVersions {
    private readonly ILogger _log = new Logger(typeof(ComponentVersions));
    private readonly string _path = Paths.FullPath(Paths.ResourcesPath, "componentsVersion.json");
    private ComponentVersionsData _data;

    public ComponentVersions() {
      // Load must run before Edition is logged, since the property reads _data.
      Load();
      _log.Info("Edition " + Edition);
    }

    public string EngineVersion { get {
      return _data.Engine;
    } }

    public string ComposeVersion { get {
      return _data.Compose;
    } }

    public string NotaryVersion { get {
      return _data.Notary;
    } }

    public string CredentialHelpersVersion { get {
      return _data.CredentialHelpers;
    } }

    public string KubernetesVersion { get {
      return _data.Kubernetes;
    } }

    public string VersionPack { get {
      return _data.VersionPack;
    } }

    public string Edition { get {
      return _data.Edition;
    } }

    public string Channel { get {
      return _data.Channel;
    } }

    public string Sha1 { get {
      return _data.Sha1;
    } }

    public string ShortSha1 { get {
      return _data.ShortSha1;
    } }

    public string SnykVersion { get {
      return _data.Snyk;
    } }

    void Load() {
      try {
        using (TextReader reader = File.OpenText(_path)) {
          _data = JsonConvert.DeserializeObject<ComponentVersionsData>(reader.ReadToEnd());
        }
      } catch (System.Exception e) {
        _log.Warning(e.Message);
        _data = new ComponentVersionsData();
      }
    }
  }

  /// <summary>
  /// Field initializers give each version an empty string when the file omits its key; JsonProperty
  /// maps the file's key names, such as EngineVersion, onto the shorter field names.
  /// </summary>
  class ComponentVersionsData {
    [JsonProperty("EngineVersion")]
    public string Engine = "";

    [JsonProperty("ComposeVersion")]
    public string Compose = "";

    [JsonProperty("NotaryVersion")]
    public string Notary = "";

    [JsonProperty("CredentialHelpersVersion")]
    public string CredentialHelpers = "";

    [JsonProperty("KubernetesVersion")]
    public string Kubernetes = "";

    [JsonProperty("VersionPack")]
    public string VersionPack = "";

    [JsonProperty("Edition")]
    public string Edition = "";

    [JsonProperty("Channel")]
    public string Channel = "";

    [JsonProperty("Sha1")]
    public string Sha1 = "";

    [JsonProperty("SnykVersion")]
    public string Snyk = "";

    /// <summary>
    /// Returns the first seven characters, so a forty-character hash shrinks to seven; a shorter
    /// value is returned whole.
    /// </summary>
    public string ShortSha1 { get {
      if (Sha1.Length < 7) {
        return Sha1;
      }

      return Sha1.Substring(0, 7);  
    } }
  }
}
