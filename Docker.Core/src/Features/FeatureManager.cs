/*
 * Decides whether a named application feature is available: version packs are enabled only on
 * enterprise editions.
 */
using System;

namespace Docker.Core.Features
{
    public class FeatureManager : IFeatureManager
    {
        private readonly IEdition _edition;

        public FeatureManager(IEdition edition)
        {
            _edition = edition;
        }

        public bool IsFeatureEnabled(string feature)
        {
            switch (feature)
            {
                case ApplicationFeature.VersionPacks:
                    return _edition.IsEnterprise();
                default:
                    // Any other name throws instead of returning false, so each new feature needs
                    // its own case.
                    throw new Exception($"Feature not recognized: {feature}");
            }
        }
    }
}
