/*
 * A single POST endpoint asks the injected window service to open the dashboard and replies 200
 * once that call returns.
 */
using Docker.ApiServices.UserPrompts;
using System.Web.Http;

namespace Docker.HttpApi.Controllers
{
    public class ElectronController : ApiController
    {
        private readonly IElectronWindows _electronWindows;

        public ElectronController(IElectronWindows electronWindows)
        {
            _electronWindows = electronWindows;
        }

        [HttpPost]
        [Route("electron/containers")]
        public IHttpActionResult OpenContainers()
        {
            _electronWindows.OpenDashboard();
            return Ok();
        }
    }
}
