/*
 * Returns the version model built from the injected IVersion; the action has no Route attribute,
 * so GET version reaches it through the conventional route.
 */
using System.Web.Http;
using Docker.Core;
using Docker.Core.BackendAPI;

namespace Docker.Backend.HttpAPI
{
    [RoutePrefix("version")]
    public class VersionController : ApiController
    {
        private readonly IVersion _version;

        public VersionController(IVersion version)
        {
            _version = version;
        }

        [HttpGet]
        public VersionModel Version()
        {
            return VersionModel.FromVersion(_version);
        }
    }
}
