/*
 * Holds a Docker Hub base URL, ID and token, which are serialised to JSON under the keys baseURL,
 * id and token. Two instances are equal when all three fields are equal.
 */
using Newtonsoft.Json;

namespace Docker.Core.GoBackend
{
    public class DockerHubInfo
    {
        public DockerHubInfo(string baseURL, string id, string token)
        {
            BaseURL = baseURL;
            ID = id;
            Token = token;
        }

        public override bool Equals(object obj)
        {
            var exemplar = obj as DockerHubInfo;
            return exemplar != null && this.BaseURL == exemplar.BaseURL && this.ID == exemplar.ID && this.Token == exemplar.Token;
        }

        /// <summary>
        /// Folds the three field hashes together with multiplier 397, treating null as 0, so equal
        /// instances get equal hashes; unchecked lets the multiplications wrap on overflow instead
        /// of throwing.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = (BaseURL != null ? BaseURL.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (ID != null ? ID.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Token != null ? Token.GetHashCode() : 0);
                return hashCode;
            }
        }

        [JsonProperty("baseURL")]
        public string BaseURL { get; set; }

        [JsonProperty("id")]
        public string ID { get; set; }

        [JsonProperty("token")]
        public string Token { get; set; }
    }
}
