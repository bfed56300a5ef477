using System.Web.Http;
using Docker.ApiServices.Services;

namespace Docker.HttpApi.Controllers
{
    public class SystemController : ApiController
    {
        private readonly ISystemService _systemController;

        public SystemController(ISystemService systemController)
        {
            _systemController = systemController;
        }

        [HttpGet]
        [Route("system/disk-usage")]
        public IHttpActionResult GetDiskUsage(string path)
        {
            return Ok(_systemController.GetDiskUsage(path));
        }
    }
}
