using Docker.Core.Di;

namespace Docker.ApiServices.Analytics
{
    /// <summary>
    /// The persistent id under which this installation reports.
    /// </summary>
    [ImplementedBy(typeof(TrackingSettings))]
    public interface ITrackingIdProvider
    {
        string Id { get; }
    }
}
