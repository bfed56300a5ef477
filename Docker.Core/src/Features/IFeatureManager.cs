using Docker.Core.Di;

namespace Docker.Core.Features
{
    [ImplementedBy(typeof(FeatureManager))]
    public interface IFeatureManager
    {
        /// <summary>
        /// Takes one of the ApplicationFeature names.
        /// </summary>
        bool IsFeatureEnabled(string feature);
    }
}
