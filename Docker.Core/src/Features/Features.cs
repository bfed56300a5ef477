/*
 * Caches feature flags from the Go backend. The first lookup fetches them and blocks until they
 * arrive, and Update can replace the cache at any time.
 */
using System.Collections.Generic;
using Docker.Core.GoBackend;

namespace Docker.Core.Features
{
    public class Features : IFeatures
    {
        private readonly IGoBackendClient _goBackendClient;
        private Dictionary<string, Feature> _fetchedFeatures = null;

        private Dictionary<string, Feature> FeatureList
        {
            get
            {
                // The backend client object is used as the lock, so a fetch and an Update never
                // interleave. If the fetch throws, the cache stays null and the next lookup tries
                // again.
                lock (_goBackendClient)
                {
                    if (_fetchedFeatures != null)
                    {
                        return _fetchedFeatures;
                    }
                    _fetchedFeatures = _goBackendClient.GetFeaturesAsync().Result;
                    return _fetchedFeatures;
                }
            }
        }

        public bool HasPaidSupport()
        {
            // A missing ProUser entry counts as disabled.
            return IsEnabled("ProUser");
        }

        public Features(IGoBackendClient goBackendClient)
        {
            _goBackendClient = goBackendClient;
        }

        private bool IsEnabled(string name)
        {
            return (FeatureList.TryGetValue(name, out var feature) && feature.Enabled);
        }

        public void Update(Dictionary<string, Feature> newFeatures)
        {
            lock (_goBackendClient)
            {
                _fetchedFeatures = newFeatures;
            }
        }
    }
}
