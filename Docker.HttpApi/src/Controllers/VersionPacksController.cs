/*
 * Lists the available version packs and lets a client enable one by its version string, delegating
 * both actions to the version packs helper.
 */
using System.Collections.Generic;
using System.Web.Http;
using Docker.ApiServices.VersionPacks;
using Docker.Core;

namespace Docker.HttpApi.Controllers
{
    public class VersionPacksController : ApiController
    {
        private readonly IVersionPacksHelper _versionPacksHelper;

        public VersionPacksController(IVersionPacksHelper versionPacksHelper)
        {
            _versionPacksHelper = versionPacksHelper;
        }

        [HttpGet]
        [Route("version-packs")]
        public List<VersionPack> GetVersionPacks()
        {
            return _versionPacksHelper.ListVersionPacks();
        }

        [HttpPost]
        [Route("version-packs/enable")]
        public IHttpActionResult EnableVersionPack(EnableVersionPackRequest request)
        {
            // Only the Version from the request body is passed on, and the action answers 200
            // after the call returns.
            _versionPacksHelper.EnableVersionPackAsync(request.Version);
            return Ok();
        }
    }

    public class EnableVersionPackRequest
    {
        public string Version { get; set; }
    }
}
