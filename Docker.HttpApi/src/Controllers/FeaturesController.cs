/*
 * Receives the full map of experimental features keyed by name and passes it unchanged to the
 * features service; the void action replies 204 No Content.
 */
using Docker.Core.Features;
using System.Collections.Generic;
using System.Web.Http;

namespace Docker.HttpApi.Controllers
{
    public class FeaturesController : ApiController
    {
        private readonly IExperimentalFeatures _experimentalFeatures;

        public FeaturesController(IExperimentalFeatures experimentalFeatures)
        {
            _experimentalFeatures = experimentalFeatures;
        }

        [HttpPost]
        [Route("features/update")]
        public void Update(Dictionary<string, ExperimentalFeature> newFeatures)
        {
            _experimentalFeatures.Update(newFeatures);
        }
    }
}
