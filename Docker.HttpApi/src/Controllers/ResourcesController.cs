/*
 * Opens one of two bundled documents chosen by the file query parameter, "acknowledgements" or
 * "license". A blank or unknown name gets a 400, and nothing is opened.
 */
using Docker.ApiServices.Registries;
using Docker.ApiServices.Services;
using System.Web.Http;

namespace Docker.HttpApi.Controllers
{
    public class ResourcesController : ApiController
    {
        private readonly IResourceFileOpener _resourceFileOpener;

        public ResourcesController(IResourceFileOpener resourceFileOpener)
        {
            _resourceFileOpener = resourceFileOpener;
        }

        [HttpGet]
        [Route("resources/open")]
        public IHttpActionResult OpenFile(string file)
        {
            if (string.IsNullOrWhiteSpace(file))
            {
                return BadRequest("File not specified");
            }

            // Names must match exactly, so "License" is unrecognised; whitespace-only input was
            // already rejected above.
            switch(file)
            {
                case "acknowledgements":
                    _resourceFileOpener.OpenAcknowledgments();
                    break;
                case "license":
                    _resourceFileOpener.OpenLicense();
                    break;
                default:
                    return BadRequest("Unrecognised filename");
            }

            return Ok();
        }
    }
}
