/*
 * License data read from JSON, with an expiry check against the current time and a tier name taken
 * from the product ID prefix.
 */
using System;
using Newtonsoft.Json;

namespace Docker.Core.Licensing
{
    public class License
    {
        [JsonProperty("expiration")]
        public DateTimeOffset Expiration { get; set; }
        
        [JsonProperty("product_id")]
        public String ProductId { get; set; }

        [JsonProperty("subscription_id")]
        public String Id { get; set; }

        /// <summary>
        /// Recomputed on each read; true once Expiration is strictly earlier than now.
        /// </summary>
        [JsonIgnore]
        public bool IsExpired => Expiration.CompareTo(DateTimeOffset.Now) < 0;

        [JsonProperty("path")]
        public string Path { get; set; }

        /// <summary>
        /// Matches by prefix, so docker-subscription-team-annual gives Team; a null or unrecognised
        /// ID gives an empty string.
        /// </summary>
        public string GetTier()
        {
            if (ProductId == null)
            {
                return "";
            }

            if (ProductId.StartsWith("docker-subscription-individual"))
            {
                return "Individual";
            }

            if (ProductId.StartsWith("docker-subscription-team"))
            {
                return "Team";
            }

            return "";
        }
    }
}
