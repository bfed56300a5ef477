/*
 * Exposes read-only version strings of the bundled components, along with the edition, channel and
 * Sha1 values; ComponentVersions implements it.
 */
using Docker.Core.Di;

namespace Docker.Core
{
    /// <summary>
    /// Versions of the bundled components, read from resources\componentsVersion.json.
    /// </summary>
    [ImplementedBy(typeof(ComponentVersions))]
    public interface IComponentVersions
    {
        string EngineVersion { get; }
        string ComposeVersion { get; }
        string NotaryVersion { get; }
        string CredentialHelpersVersion { get; }
        string KubernetesVersion { get; }
        string VersionPack { get; }
        string Edition { get; }
        string Channel { get; }
        string Sha1 { get; }
        string SnykVersion { get; }
    }
}
