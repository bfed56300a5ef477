namespace Docker.Core.Features;

using System.Collections.Generic;
using Docker.Core.Di;

/// <summary>
///     Interface to get / update the feature configuration
/// </summary>
[ImplementedBy(typeof(Features))]
public interface IFeatures
{
    /// <summary>
    ///     Checks if paid support is available
    /// </summary>
    /// <returns>True if paid support is available</returns>
    bool HasPaidSupport();

    /// <summary>
    ///     Updates the features configuration
    /// </summary>
    void Update(Dictionary<string, Feature> newFeatures);
}
