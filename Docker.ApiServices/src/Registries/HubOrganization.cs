/*
 * Json.NET data shape for a Docker Hub organization; JsonProperty maps each snake_case key to a
 * property, and absent string keys leave their property null.
 */
namespace Docker.ApiServices.Registries
{
    using Newtonsoft.Json;
    using System;

    public partial class HubOrganization
    {
        [JsonProperty("company")]
        public string Company { get; set; }

        /// <summary>
        /// DateTimeOffset is non-nullable, so a missing date_joined leaves its default value.
        /// </summary>
        [JsonProperty("date_joined")]
        public DateTimeOffset DateJoined { get; set; }

        [JsonProperty("full_name")]
        public string FullName { get; set; }

        [JsonProperty("gravatar_email")]
        public string GravatarEmail { get; set; }

        [JsonProperty("gravatar_url")]
        public string GravatarUrl { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("location")]
        public string Location { get; set; }

        [JsonProperty("orgname")]
        public string OrgName { get; set; }

        [JsonProperty("profile_url")]
        public string ProfileUrl { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }
    }
}
