/*
 * Feature source that never contacts the backend: every flag reads false, each call returns a new
 * empty list, Update discards its input, and Get returns null.
 */
using System.Collections.Generic;

namespace Docker.Core.Features
{
    public class NoopExperimentalFeatures : IExperimentalFeatures
    {
        public bool IsPro => false;
        public bool HasPaidSupport => false;

        public bool IsEnabled(string name)
        {
            return false;
        }

        public List<string> GetEnabled()
        {
            return new List<string>();
        }

        public void Update(Dictionary<string, ExperimentalFeature> newFeatures)
        {
        }

        public ExperimentalFeature Get(string name)
        {
            return null;
        }
    }
}
