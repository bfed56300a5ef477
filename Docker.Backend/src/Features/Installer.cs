/*
 * Reports which requested Windows optional features are absent or not fully enabled.
 * GetFeatureReport calls GetFeatureInfoMaps, which reads every Win32OptionalFeature instance
 * through a scope from the provider and pairs each requested feature with the instances whose
 * names match its name as a wildcard pattern. FeatureInfoMap's IsAvailable and IsEnabled checks
 * then split those pairs into the two lists.
 */
using Docker.Core;
using Docker.Core.BackendAPI;
using Docker.Core.Features;
using SimCim.Core;
using SimCim.Root.V2;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;

namespace Docker.Backend.Features
{
    public class Installer : IInstaller
    {
        private readonly IInfrastructureObjectScopeProvider _infrastructureObjectScopeProvider;
        private readonly ILogger _logger = new Logger(typeof(Installer));

        public Installer(IInfrastructureObjectScopeProvider infrastructureObjectScopeProvider)
        {
            _infrastructureObjectScopeProvider = infrastructureObjectScopeProvider;
        }

        public FeatureCheckResult GetFeatureReport(Feature[] features)
        {
            _logger.Info("Checking for features: " + string.Join(", ", features.Select(f => f.Name)));

            var inputFeatures = GetFeatureInfoMaps(features);
            // A feature with no wildcard match lands here, and because All over an empty sequence
            // is true, it is kept out of the not-enabled list.
            var featuresNotInstalled = inputFeatures
                .Where(f => !f.IsAvailable)
                .Select(f => f.Feature);
            // Collects features with any matching entry that is not enabled; e.g. a pattern
            // matching one enabled and one disabled feature appears here.
            var featuresInstalled = inputFeatures
                .Where(f => !f.IsEnabled)
                .Select(f => f.Feature);

            return new FeatureCheckResult()
            {
                NotAvailable = featuresNotInstalled.ToList(),
                NotEnabled = featuresInstalled.ToList()
            };

        }

        private IEnumerable<FeatureInfoMap> GetFeatureInfoMaps(Feature[] features)
        {
            using (var scope = _infrastructureObjectScopeProvider.CreateRootCimV2())
            {
                // ToList materialises the instances before the scope is disposed, so the deferred
                // Select returned below reads only this list, never the closed scope.
                var allFeatures = scope.EnumerateInstances<Win32OptionalFeature>()
                    .Select(m => new FeatureInfo(m)).ToList();

                return features.Select(f => new FeatureInfoMap(
                    f,
                    allFeatures.Where(a => new WildcardPattern(f.Name).IsMatch(a.Name))));
            }
        }

        internal class FeatureInfoMap
        {
            internal FeatureInfoMap(Feature feature, IEnumerable<FeatureInfo> info)
            {
                Feature = feature;
                Info = info;
            }

            internal Feature Feature { get; }

            internal IEnumerable<FeatureInfo> Info { get; }

            internal bool IsAvailable => Info.Any();

            internal bool IsEnabled => Info.All(i => i.Enabled);
        }

        internal class FeatureInfo
        {
            internal FeatureInfo(Win32OptionalFeature feature)
            {
                Name = feature.Name;
                // InstallState 1 counts as enabled; every other state does not.
                Enabled = feature.InstallState == 1;
            }

            internal string Name { get; }

            internal bool Enabled { get; }
        }
    }
}
