/*
 * Handles requests to share or unshare a host directory and to report the synchronization state.
 * Sharing awaits the service, so its failures surface in the reply, while unsharing is
 * synchronous. The state endpoint accepts only two exact strings and maps each to a
 * SynchronizationState value.
 */
using Docker.ApiServices.Mounting;
using System;
using System.Threading.Tasks;
using System.Web.Http;
using Newtonsoft.Json;

namespace Docker.HttpApi.Controllers
{
    public class FilesharingController : ApiController
    {
        private readonly IFileSharing _fileSharing;

        public FilesharingController(IFileSharing fileSharing)
        {
            _fileSharing = fileSharing;
        }

        [HttpPost]
        [Route("filesharing/share")]
        public async Task<IHttpActionResult> ShareDirectory(FilesharingRequest body)
        {
            // The reply waits until the share finishes, and Accept is passed along with the
            // directory.
            await _fileSharing.ShareAsync(body.Directory, body.Accept);
            return Ok();
        }

        [HttpPost]
        [Route("filesharing/unshare")]
        public IHttpActionResult UnshareDirectory(FilesharingRequest body)
        {
            _fileSharing.Unshare(body.Directory);
            return Ok();
        }

        [HttpPost]
        [Route("synchronization/state")]
        public IHttpActionResult SetSynchronizationState(SynchronizationRequest body)
        {
            // Matching is case-sensitive, so "Ready" or "READY" falls through to the default
            // branch.
            switch(body.State)
            {
                case "syncing":
                    _fileSharing.SetSynchronizationState(SynchronizationState.Syncing);
                    return Ok();
                case "ready":
                    _fileSharing.SetSynchronizationState(SynchronizationState.Ready);
                    return Ok();
                default:
                    // Any other state, such as "idle", gets a 500 and leaves the state unchanged.
                    return InternalServerError();
            }
        }

    }

    public class FilesharingRequest
    {
        [JsonProperty("directory", Required = Required.Always)]
        public string Directory { get; set; }

        [JsonProperty("accept", Required = Required.Always)]
        public bool Accept { get; set; }
    }

    public class SynchronizationRequest
    {
        [JsonProperty("state", Required = Required.Always)]
        public string State { get; set; }
    }
}
