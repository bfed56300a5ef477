/*
 * Exposes a POST drive/share endpoint that reads a JSON body with a required "drive" string and
 * passes it to the injected drive-sharing service, answering 200 once that call completes.
 */
using System.Threading.Tasks;
using System.Web.Http;
using Docker.ApiServices.Mounting;
using Newtonsoft.Json;

namespace Docker.HttpApi.Controllers
{
	public class DriveController : ApiController
	{
		private readonly IDriveSharing _driveSharing;

		public DriveController(IDriveSharing driveSharing)
		{
			_driveSharing = driveSharing;
		}

		[HttpPost]
		[Route("drive/share")]
		public async Task<IHttpActionResult> ShareDrive(ShareDriveRequest body)
		{
			await _driveSharing.Share(body.Drive);
			return Ok();
		}
	}

	public class ShareDriveRequest
	{
		[JsonProperty("drive", Required = Required.Always)]
		public string Drive { get; set; }
	}
}
