/*
 * Returns, in a 200 response, the system service's disk usage for the path, which Web API binds
 * from the query string as a simple type.
 */
using System.Web.Http;
using Docker.ApiServices.Services;

namespace Docker.HttpApi.Controllers
{
    public class SystemController : ApiController
    {
        private readonly ISystemService _systemService;

        public SystemController(ISystemService systemService)
        {
            _systemService = systemService;
        }

        [HttpGet]
        [Route("system/disk-usage")]
        public IHttpActionResult GetDiskUsage(string path)
        {
            return Ok(_systemService.GetDiskUsage(path));
        }
    }
}
