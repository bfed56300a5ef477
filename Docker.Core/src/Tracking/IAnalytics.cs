/*
 * Declares analytics tracking, with ImplementedBy naming SegmentApi. Both calls take an optional
 * dictionary that defaults to null.
 */
using Docker.Core.Di;
using System.Collections.Generic;

namespace Docker.Core.Tracking
{
    [ImplementedBy(typeof(SegmentApi))]
    public interface IAnalytics
    {
        /// <summary>
        /// Event properties are keyed by free-form strings, while identity traits are keyed by
        /// IdentityKey.
        /// </summary>
        void Track(AnalyticEvents analyticEvent, IDictionary<string, object> additionalProperties = null);
        void Identify(IDictionary<IdentityKey, object> additionalTraits = null);
    }
}
