/*
 * Exposes POST windowsfeatures/check, which passes the posted feature list to IInstaller and
 * returns its report of features not available or not enabled.
 */
using Docker.Core.BackendAPI;
using Docker.Core.Features;
using System.Web.Http;

namespace Docker.Backend.HttpAPI
{
    [RoutePrefix("windowsfeatures")]
    public class WindowsFeaturesController : ApiController
    {
        private readonly IInstaller _installer;

        public WindowsFeaturesController(IInstaller installer)
        {
            _installer = installer;
        }

        [Route("check")]
        [HttpPost]
        public FeatureCheckResult Check([FromBody]Feature[] features)
        {
            return _installer.GetFeatureReport(features);
        }
    }
}
