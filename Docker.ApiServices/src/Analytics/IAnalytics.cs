using System.Collections.Generic;
using System.Threading.Tasks;
using Docker.Core.Di;

namespace Docker.ApiServices.Analytics
{
    [ImplementedBy(typeof(SegmentApi))]
    public interface IAnalytics
    {
        /// <summary>
        /// A settable flag on the analytics sender; its effect is decided by the implementation.
        /// </summary>
        bool RedirectOn8084 { get; set; }

        /// <summary>
        /// Extra properties are optional; null sends the event with no additional data.
        /// </summary>
        void Track(AnalyticEvents analyticEvent, IDictionary<string, object> additionalProperties = null);

        /// <summary>
        /// Same as Track; the task ends once the event has been sent or dropped.
        /// </summary>
        Task TrackAsync(AnalyticEvents analyticEvent, IDictionary<string, object> additionalProperties = null);

        /// <summary>
        /// Traits are keyed by the IdentityKey enum, so only those names can be reported.
        /// </summary>
        void Identify(IDictionary<IdentityKey, object> additionalTraits = null);
    }
}
