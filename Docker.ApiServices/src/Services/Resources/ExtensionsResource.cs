/*
 * Three extension flags exchanged by ExtensionsSettingsRepository and compared property by
 * property by ExtensionsSettingsValidator.
 */
namespace Docker.ApiServices.Services.Resources
{
    public class ExtensionsResource
    {
        public bool Enabled { get; set; }
        public bool OnlyMarketplaceExtensions { get; set; }
        public bool ShowSystemContainers { get; set; }
    }
}
