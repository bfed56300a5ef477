/*
 * Json.NET data shape for a Docker Hub repository entry; JsonProperty maps each snake_case key to
 * a property.
 */
namespace Docker.ApiServices.Registries
{
    using Newtonsoft.Json;
    using System;

    public partial class HubRepositoryInfo
    {
        [JsonProperty("can_edit")]
        public bool CanEdit { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("is_automated")]
        public bool IsAutomated { get; set; }

        [JsonProperty("is_private")]
        public bool IsPrivate { get; set; }

        /// <summary>
        /// Nullable, so last_updated may be null or missing; the other value-typed fields fall back
        /// to false or 0 when their keys are absent.
        /// </summary>
        [JsonProperty("last_updated")]
        public DateTimeOffset? LastUpdated { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("namespace")]
        public string Namespace { get; set; }

        [JsonProperty("pull_count")]
        public int PullCount { get; set; }

        [JsonProperty("repository_type")]
        public string RepositoryType { get; set; }

        [JsonProperty("star_count")]
        public int StarCount { get; set; }

        [JsonProperty("status")]
        public int Status { get; set; }

        [JsonProperty("user")]
        public string User { get; set; }
    }
}
