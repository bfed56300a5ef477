/*
 * Handles a POST to versionpack/enable by passing the requested version and settings to
 * IVersionPacksManager.
 */
using Docker.Backend.VersionPacks;
using Docker.Core;
using Docker.Core.BackendAPI;
using System.Web.Http;

namespace Docker.Backend.HttpAPI
{
    [RoutePrefix("versionpack")]
    public class VersionPackController : ApiController
    {
        private readonly IEnterpriseConfigurationFileLoader _enterpriseConfigurationFileLoader;
        private readonly IVersionPacksManager _versionPacksManager;

        public VersionPackController(IEnterpriseConfigurationFileLoader enterpriseConfigurationFileLoader, IVersionPacksManager versionPacksManager)
        {
            _enterpriseConfigurationFileLoader = enterpriseConfigurationFileLoader;
            _versionPacksManager = versionPacksManager;
        }

        [Route("enable")]
        [HttpPost]
        public void Enable(EnableVersionPackModel request)
        {
            var enterpriseSettings = _enterpriseConfigurationFileLoader.Get();
            // When an enterprise configuration exists, its OverrideLockedSettings is applied to
            // the request settings before they reach EnableVersionPack; without one, this step is
            // skipped.
            enterpriseSettings?.OverrideLockedSettings(request.Settings);

            _versionPacksManager.EnableVersionPack(request.Version, request.Settings);
        }
    }
}
