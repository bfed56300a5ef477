/*
 * Accepts analytics events over HTTP and hands each request's event and optional property map to
 * the injected analytics service, replying 200 once that call returns.
 */
using System.Collections.Generic;
using System.Web.Http;
using Docker.ApiServices.Analytics;
using Docker.Core;
using Newtonsoft.Json;

namespace Docker.HttpApi.Controllers
{
    public class AnalyticsController : ApiController
    {
        private readonly IAnalytics _analytics;

        public AnalyticsController(IAnalytics analytics)
        {
            _analytics = analytics;
        }

        [HttpPost]
        [Route("analytics/track")]
        public IHttpActionResult Track(AnalyticsRequest analyticsRequest)
        {
            // The property map is optional and is passed on as received, null included, while the
            // JSON must carry an event or deserialization rejects it.
            _analytics.Track(analyticsRequest.AnalyticEvents, analyticsRequest.AdditionalProperties);

            return Ok();
        }
    }
    public class AnalyticsRequest
    {
        [JsonProperty("event", Required = Required.Always)]
        public AnalyticEvents AnalyticEvents { get; set; }

        [JsonProperty("body")]
        public IDictionary<string, object> AdditionalProperties { get; set; }
    }

}
