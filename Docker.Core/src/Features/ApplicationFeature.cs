/*
 * Holds the version-packs feature key, the only name matched by FeatureManager's switch.
 */
namespace Docker.Core.Features
{
    public class ApplicationFeature
    {
        public const string VersionPacks = "version-packs";
    }
}
