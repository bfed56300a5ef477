/*
 * Exposes engine state kept by the service: GET returns it as is, and POST stores a state
 * notification sent by the caller.
 */
using System.Web.Http;
using Docker.ApiServices;
using Docker.ApiServices.EngineStatus;
using Docker.Core.Backend;
using Docker.ApiServices.Services;

namespace Docker.HttpApi.Controllers
{ 
    public class DockerController : ApiController
    {
        private readonly IDockerService _dockerService;
        public DockerController(IDockerService dockerService)
        {
            _dockerService = dockerService;
        }

        [HttpGet]
        [Route("docker")]
        public IHttpActionResult GetState()
		{
			return Ok(_dockerService.GetState());
		}

		[HttpPost]
		[Route("docker")]
		public void SetState(EngineStateNotification notification)
		{
            // Whatever mode the caller sent is overwritten with "linux" before the notification is
            // stored.
            notification.Mode = "linux";
			_dockerService.SetState(notification);
		}
	}
}
