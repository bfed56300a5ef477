/*
 * Accepts a posted Timing record, hands it to the daily heartbeat and answers 200 once
 * UpdateTiming returns; an exception from it propagates out of the action.
 */
using System.Web.Http;
using Docker.ApiServices.Analytics;

namespace Docker.HttpApi.Controllers
{
    public class TimingController : ApiController
    {
        private readonly IDailyHeartbeat _dailyHeartbeat;

        public TimingController(IDailyHeartbeat dailyHeartbeat)
        {
            _dailyHeartbeat = dailyHeartbeat;
        }

        [HttpPost]
        [Route("usage/timing")]
        public IHttpActionResult UpdateTiming(Timing timing)
        {
            _dailyHeartbeat.UpdateTiming(timing);
            return Ok();
        }
    }
}
