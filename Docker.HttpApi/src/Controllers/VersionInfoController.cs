/*
 * Reports the application version, the build number and the versions of bundled components as one
 * JSON object. The application version and build number come from IVersion; the commit, edition,
 * channel, version pack and component versions come from IComponentVersions.
 */
using System.Web.Http;
using Docker.Core;
using Newtonsoft.Json;

namespace Docker.HttpApi.Controllers
{
    public class VersionInfoController : ApiController
    {
        private readonly IVersion _version;
        private readonly IComponentVersions _componentVersions;

        public VersionInfoController(IVersion version, IComponentVersions componentVersions)
        {
            _version = version;
            _componentVersions = componentVersions;
        }
        [HttpGet]
        [Route("versions")]
        public VersionInfoResponse Get()
        {
            // Each call builds a fresh response from the current values of both sources; nothing
            // is cached in the controller.
            return new VersionInfoResponse
            {
                GitCommit = _componentVersions.Sha1,
                AppVersion = _version.Informational,
                BuildNumber = _version.BuildNumber.ToString(),
                Edition = _componentVersions.Edition,
                Channel = _componentVersions.Channel,
                DefaultVersionPack = _componentVersions.VersionPack,
                EngineVersion = _componentVersions.EngineVersion,
                ComposeVersion = _componentVersions.ComposeVersion,
                NotaryVersion = _componentVersions.NotaryVersion,
                CredentialHelpersVersion = _componentVersions.CredentialHelpersVersion,
                KubernetesVersion = _componentVersions.KubernetesVersion,
                SnykVersion = _componentVersions.SnykVersion,
            };
        }
    }

    /// <summary>
    /// Every field is marked Required.Always, so Json.NET throws while serializing the response if
    /// any of them is null rather than omitting the key.
    /// </summary>
    public class VersionInfoResponse
    {
        /// <summary>
        /// The JSON keys are given explicitly, so renaming a field does not change the wire format.
        /// </summary>
        [JsonProperty("gitCommit", Required = Required.Always)]
        public string GitCommit;

        [JsonProperty("appVersion", Required = Required.Always)]
        public string AppVersion;

        [JsonProperty("buildNumber", Required = Required.Always)]
        public string BuildNumber;

        [JsonProperty("edition", Required = Required.Always)]
        public string Edition;

        [JsonProperty("channel", Required = Required.Always)]
        public string Channel;

        [JsonProperty("defaultVersionPack", Required = Required.Always)]
        public string DefaultVersionPack;

        [JsonProperty("engineVersion", Required = Required.Always)]
        public string EngineVersion;

        [JsonProperty("composeVersion", Required = Required.Always)]
        public string ComposeVersion;

        [JsonProperty("notaryVersion", Required = Required.Always)]
        public string NotaryVersion;

        [JsonProperty("CredentialHelpersVersion", Required = Required.Always)]
        public string CredentialHelpersVersion;

        [JsonProperty("kubernetesVersion", Required = Required.Always)]
        public string KubernetesVersion;

        [JsonProperty("snykVersion", Required = Required.Always)]
        public string SnykVersion;
    }
}
