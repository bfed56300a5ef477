/*
 * Stub implementation whose Update discards its input and does nothing.
 */
namespace Docker.Core.Features;

using System.Collections.Generic;

/// <summary>Maintains the features</summary>
public class NoopFeatures : IFeatures
{
    /// <inheritdoc />
    public void Update(Dictionary<string, Feature> newFeatures)
    {
    }

    /// <inheritdoc />
    bool IFeatures.HasPaidSupport()
    {
        // Explicit interface member, reachable only through an IFeatures reference.
        return false;
    }
}
