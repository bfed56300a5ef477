/*
 * Exposes a single read-only tracking Id string.
 */
namespace Docker.Installer.Stubs
{
    public interface ITrackingIdProvider
    {
        string Id { get; }
    }
}
