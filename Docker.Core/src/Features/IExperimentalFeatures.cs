/*
 * Declares name-based checks and lookups of experimental features and an update from a name-keyed
 * dictionary; ExperimentalFeatures implements it.
 */
using System.Collections.Generic;
using Docker.Core.Di;

namespace Docker.Core.Features
{
    [ImplementedBy(typeof(ExperimentalFeatures))]
    public interface IExperimentalFeatures
    {
        bool IsEnabled(string name);

        void Update(Dictionary<string, ExperimentalFeature> newFeatures);

        ExperimentalFeature Get(string name);
    }
}
