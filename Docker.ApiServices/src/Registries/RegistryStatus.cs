using Docker.Core;
using Newtonsoft.Json;

namespace Docker.ApiServices.Registries
{
    /// <summary>
    /// Outcome of a login step. Token is the access token on success and the second factor token
    /// while one is awaited; Credential is what a retry or the credential store needs.
    /// </summary>
    public class RegistryStatus
    {
        public enum EType
        {
            Disconnected,
            Success,
            Failure,
            SecondFactorRequired,
            SecondFactorError,
        }

        public RegistryStatus(EType type, string token, Credential credential, string detail, string error)
        {
            Type = type;
            Token = token;
            Credential = credential;
            Detail = detail;
            Error = error;
        }

        public EType Type { get; }
        public string Token { get; }
        public Credential Credential { get; }
        public string Detail { get; }
        public string Error { get; }
    }

    /// <summary>
    /// The signed-in account, as the hub's user endpoint returns it.
    /// </summary>
    public class HubUserInfo
    {
        [JsonProperty("username")]
        public string Name { get; set; }
    }
}
