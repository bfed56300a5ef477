/*
 * Gives read-only access to a single tracking id string for code that needs it.
 */
using CommunityInstaller.Analytics;

namespace CommunityInstaller.Stubs
{
    public interface ITrackingIdProvider
    {
        string Id { get; }
    }
}
