/*
 * Forwards posted usage records to the daily heartbeat, either as general usage or as CLI usage,
 * and exposes endpoints that trigger sending the collected heartbeat or the CLI usage. Every
 * action answers 200 once the heartbeat call returns.
 */
using System.Web.Http;
using Docker.ApiServices.Analytics;

namespace Docker.HttpApi.Controllers
{
    public class UsageController : ApiController
    {
        private readonly IDailyHeartbeat _dailyHeartbeat;

        public UsageController(IDailyHeartbeat dailyHeartbeat)
        {
            _dailyHeartbeat = dailyHeartbeat;
        }

        [HttpPost]
        [Route("usage")]
        public IHttpActionResult UpdateUsage(Usage usage)
        {
            _dailyHeartbeat.UpdateUsage(usage);
            return Ok();
        }

        [HttpPost]
        [Route("usage/cli")]
        public IHttpActionResult UpdateCliUsage(Usage usage)
        {
            _dailyHeartbeat.UpdateCliUsage(usage);
            return Ok();
        }

        [HttpPost]
        [Route("usage/send")]
        public IHttpActionResult SendUsage()
        {
            // A usage entry that counts this endpoint call is recorded first, so it is already
            // stored when the heartbeat send is triggered.
            _dailyHeartbeat.UpdateUsage(new Usage { Command = "sentFromHttpApi", Count = 1 });
            _dailyHeartbeat.TriggerHeartBeatSend();
            return Ok();
        }

        [HttpPost]
        [Route("usage/send-cli")]
        public IHttpActionResult SendCliUsage()
        {
            // NOTE: only send CLI usage, this will be used by CLI whenever it's invoked.
            _dailyHeartbeat.TriggerCliUsageSend();
            return Ok();
        }
    }
}
