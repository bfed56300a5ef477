/*
 * Handles a POST to dns/refresh-hosts by calling UpdateHosts on the injected IDnsUpdater and
 * discarding its boolean result.
 */
using System.Web.Http;

namespace Docker.Backend.HttpAPI
{
    [RoutePrefix("dns")]
    public class DnsController : ApiController
    {
        private readonly IDnsUpdater _updater;

        public DnsController(IDnsUpdater updater)
        {
            _updater = updater;
        }

        [Route("refresh-hosts")]
        [HttpPost]
        public void RefreshHosts()
        {
            _updater.UpdateHosts();
        }
    }
}
