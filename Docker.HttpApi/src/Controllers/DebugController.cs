/*
 * Offers a single debug endpoint that sets RedirectOn8084 to true on the injected analytics
 * service; nothing in these controllers sets it back to false.
 */
using Docker.ApiServices.Analytics;
using System.Web.Http;
using Docker.ApiServices.Registries;

namespace Docker.HttpApi.Controllers
{
    public class DebugController : ApiController
    {
        private readonly IAnalytics _analytics;
        public DebugController(IAnalytics analytics)
        {
            _analytics = analytics;
        }

        [HttpPost]
        [Route("debug/segment")]
        public IHttpActionResult DebugSegment()
        {
            _analytics.RedirectOn8084 = true;
            return Ok();
        }
    }
}
