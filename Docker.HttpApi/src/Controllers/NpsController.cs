/*
 * Handles POST to the nps route by calling Show on the injected INPS service and replying 200 OK
 * with no body.
 */
using System.Web.Http;

using Docker.WPF.Nps;

namespace Docker.HttpApi.Controllers
{
    public class NpsController : ApiController
    {
        private readonly INPS _nps;

        public NpsController(INPS nps)
        {
            _nps = nps;
        }

        [HttpPost]
        [Route("nps")]
        public IHttpActionResult ShowNps()
        {
            // If Show throws, Ok is skipped and Web API replies with an error status.
            _nps.Show();

            return Ok();
        }
    }
}
