/*
 * Handles POST to wsl2/update-integration by logging the call, passing the request body to the WSL
 * integration settings repository, and replying 200 OK.
 */
using Docker.ApiServices.Services.Resources;
using Docker.ApiServices.Services.SettingsServices;
using Docker.Core;
using System.Web.Http;

namespace Docker.HttpApi.Controllers
{
    public class WSL2Controller : ApiController
    {
        private readonly IWslIntegrationSettingsRepository _wslIntegrationSettingsRepository;
        /// <summary>
        /// Web API creates a controller per request, so each request gets its own logger tagged
        /// with this type.
        /// </summary>
        private readonly Logger _logger = new Logger(typeof(WSL2Controller));

        public WSL2Controller(IWslIntegrationSettingsRepository wslIntegrationSettingsRepository)
        {
            _wslIntegrationSettingsRepository = wslIntegrationSettingsRepository;
        }

        [HttpPost]
        [Route("wsl2/update-integration")]
        public IHttpActionResult UpdateWSL2Integration(WslIntegrationResource newSettings)
        {
            _logger.Info("updating wsl2 integration");

            // The body is passed on as bound; an empty body binds to null and still reaches Set.
            _wslIntegrationSettingsRepository.Set(newSettings);

            return Ok();
        }
    }
}
