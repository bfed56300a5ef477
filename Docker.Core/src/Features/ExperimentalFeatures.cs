/*
 * Caches feature flags fetched through the Go backend client and answers lookups by name. The
 * first read of Features blocks on the fetch, stores the dictionary and derives IsPro. Update
 * replaces the cache and recomputes IsPro, so later reads skip the backend.
 */
using System.Collections.Generic;
using System.Linq;
using Docker.Core.GoBackend;

namespace Docker.Core.Features
{
    public class ExperimentalFeatures : IExperimentalFeatures
    {
        private readonly ILogger _logger = new Logger(typeof(ExperimentalFeatures));
        private readonly IGoBackendClient _goBackendClient;
        private Dictionary<string, ExperimentalFeature> _fetchedFeatures;

        private Dictionary<string, ExperimentalFeature> Features
        {
            get
            {
                if (_fetchedFeatures != null)
                {
                    return _fetchedFeatures;
                }

                // Result blocks the caller; a failed fetch throws before the assignment, which
                // leaves the cache null, so the next read fetches again.
                _fetchedFeatures = _goBackendClient.GetFeatures().Result;
                UpdatePro();
                return _fetchedFeatures;
            }
        }

        /// <summary>
        /// This stays false until Features is first read or Update is called, because reading IsPro
        /// alone never triggers a fetch.
        /// </summary>
        public bool IsPro { get; private set; }

        public bool HasPaidSupport => IsEnabled("ProUser");

        public ExperimentalFeatures(IGoBackendClient goBackendClient)
        {
            _goBackendClient = goBackendClient;
        }

        public bool IsEnabled(string name)
        {
            // An unknown name yields false and does not throw.
            return Features.TryGetValue(name, out var feature) && feature.Enabled;
        }

        private void UpdatePro()
        {
            // IsPro follows the current feature set: true only when it holds an enabled ProUser.
            IsPro = _fetchedFeatures != null && _fetchedFeatures.TryGetValue("ProUser", out var proUser) && proUser?.Enabled == true;
        }

        public List<string> GetEnabled()
        {
            // ToArray takes a snapshot before filtering, so the returned list is independent of
            // the cached dictionary.
            return Features.ToArray()
                .Where(a => a.Value.Enabled)
                .Select(a => a.Key)
                .ToList();
        }

        public void Update(Dictionary<string, ExperimentalFeature> newFeatures)
        {
            // Passing null clears the cache, which makes IsPro false; the next read fetches again.
            _fetchedFeatures = newFeatures;
            UpdatePro();
        }

        public ExperimentalFeature Get(string name)
        {
            // Unlike IsEnabled, this indexer throws KeyNotFoundException for an unknown name.
            return Features[name];
        }
    }
}
