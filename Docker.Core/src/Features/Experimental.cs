/*
 * Describes an experimental feature by name, label and on/off state, and reads whether the
 * mutagenV0 feature is enabled from a feature set.
 */
namespace Docker.Core.Features
{
    public class ExperimentalFeature
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public bool Enabled { get; set; }
    }

    public static class ExperimentalFeaturesExtensions
    {
        public static bool MutagenFeature(this IExperimentalFeatures features)
        {
            return features.IsEnabled("mutagenV0");
        }
    }
}
