/*
 * Reads and updates network settings through the network service, and an update replies with the
 * settings read back right after it.
 */
using Docker.ApiServices.Services;
using System.Web.Http;

namespace Docker.HttpApi.Controllers
{
    public class NetworksController : ApiController
    {
        private readonly INetworkService _networkService;

        public NetworksController(INetworkService networkService)
        {
            _networkService = networkService;
        }

        [HttpGet]
        [Route("networks")]
        public NetworkSettings Get()
        {
            return _networkService.Get();
        }

        [HttpPost]
        [Route("networks")]
        public NetworkSettings Post(NetworkSettingsValues settingsValues)
        {
            // The UpdateAsync task is not awaited, so Get may read the settings before the update
            // has been applied.
            _networkService.UpdateAsync(settingsValues);
            return Get();
        }
    }
}
