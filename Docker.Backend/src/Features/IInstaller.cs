/*
 * Contract for reporting which requested Windows optional features are missing or disabled.
 */
using Docker.Core.BackendAPI;
using Docker.Core.Di;
using Docker.Core.Features;

namespace Docker.Backend.Features
{
    [ImplementedBy(typeof(Installer))]
    public interface IInstaller
    {
        FeatureCheckResult GetFeatureReport(Feature[] features);
    }
}
