/*
 * Serves the Kubernetes settings with their locks and applies posted changes, starting or stopping
 * Kubernetes only when the stored Enabled flag changes; both endpoints answer with the shape Get
 * builds.
 */
using System.Web.Http;
using Docker.ApiServices.Kubernetes;

namespace Docker.HttpApi.Controllers.Kubernetes
{
    public class KubernetesSettingsController : ApiController
    {
        private readonly IKubernetesSettingsService _kubernetesSettingsService;

        public KubernetesSettingsController(IKubernetesSettingsService kubernetesSettingsService)
        {
            _kubernetesSettingsService = kubernetesSettingsService;
        }

        [HttpGet]
        [Route("kubernetes/settings")]
        public KubernetesSettingsResponse Get()
        {
            return new KubernetesSettingsResponse
            {
                Values = _kubernetesSettingsService.GetSettings(),
                Locks = _kubernetesSettingsService.GetLocks(),
            };
        }

        [HttpPost]
        [Route("kubernetes/settings")]
        public KubernetesSettingsResponse Post(KubernetesSettings changes)
        {
            // Read before the write so that a change of the Enabled flag can be seen; after is
            // read back from the service rather than taken from changes.
            var before = _kubernetesSettingsService.GetSettings();
            _kubernetesSettingsService.SetSettings(changes);

            var after = _kubernetesSettingsService.GetSettings();
            // Example: before true and after false calls Stop; before false and after true calls
            // Start; an unchanged flag calls neither.
            if (before.Enabled && !after.Enabled)
            {
                _kubernetesSettingsService.Stop();
            }
            else if (!before.Enabled && after.Enabled)
            {
                _kubernetesSettingsService.Start();
            }

            return Get();
        }
    }

    public class KubernetesSettingsResponse
    {
        public KubernetesSettings Values { get; set; }
        public KubernetesSettingsLocks Locks { get; set; }
    }
}
