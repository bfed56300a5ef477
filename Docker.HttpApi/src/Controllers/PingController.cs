/*
 * Answers GET ping with a JSON body holding the server's current time.
 */
using System;
using System.Web.Http;

namespace Docker.HttpApi.Controllers
{
    public class PingController : ApiController
    {
        [HttpGet]
        [Route("ping")]
        public IHttpActionResult Ping()
        {
            // Unix milliseconds times 1,000,000 gives nanoseconds at millisecond precision;
            // 1,700,000,000,123 ms becomes 1,700,000,000,123,000,000 ns, within long range.
            return Ok(new PingResponse
            {
                ServerTime = DateTimeOffset.Now.ToUnixTimeMilliseconds() * 1000000L
            });
        }

        public class PingResponse
        {
            // Time in nanonseconds UTC
            public long ServerTime;
        }
    }
}
