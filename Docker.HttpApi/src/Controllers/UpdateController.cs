/*
 * Starts an application update from a posted appcast URL unless the edition is enterprise, in
 * which case it answers 403 without calling the updater. The update is awaited, so the response is
 * sent only after UpdateTo completes.
 */
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using Docker.ApiServices.Update;
using Docker.Core;
using Newtonsoft.Json;

namespace Docker.HttpApi.Controllers
{
    public class UpdateController : ApiController
    {
        private readonly IEdition _edition;
        private readonly IUpdater _updater;

        public UpdateController(IEdition edition, IUpdater updater)
        {
            _edition = edition;
            _updater = updater;
        }

        [HttpPost]
        [Route("update")]
        public async Task<IHttpActionResult> Update(UpdateRequest body)
        {
            if (_edition.IsEnterprise()) // Disable updates in enterprise, they're handled by admins org
            {
                return Content(HttpStatusCode.Forbidden, "disabled for enterprise");
            }

            await _updater.UpdateTo(body.AppcastUrl);
            return Ok();
        }
    }

    public class UpdateRequest
    {
        /// <summary>
        /// Json.NET reports an error when appcastURL is missing or null in the request body.
        /// </summary>
        [JsonProperty("appcastURL", Required = Required.Always)]
        public string AppcastUrl { get; set; }
    }
}
