/*
 * Serves the mount-credentials route. GET reports the Windows account name the process runs as.
 * POST hands a user and password to the credential asker and answers 401 when it rejects them.
 * DELETE asks the mount helper to reset its credential.
 */
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Web.Http;
using Docker.ApiServices.Mounting;
using Docker.Core;
using Newtonsoft.Json;

namespace Docker.HttpApi.Controllers
{
	public class MountCredentialsController : ApiController
	{
		private readonly IMountHelper _mountHelper;
		private readonly IMountCredentialAsker _mountCredentialAsker;

		public MountCredentialsController(IMountHelper mountHelper, IMountCredentialAsker mountCredentialAsker)
		{
			_mountHelper = mountHelper;
			_mountCredentialAsker = mountCredentialAsker;
		}

		[HttpGet]
		[Route("mount-credentials")]
		public UserMountCredentials GetMountCredentials()
		{
			// Reports the identity of the running process, not of the HTTP caller, and the
			// response type carries no password.
			return new UserMountCredentials { User = WindowsIdentity.GetCurrent().Name };
		}

		[HttpPost]
		[Route("mount-credentials")]
		public IHttpActionResult PostMountCredentials(UserMountCredentialsRequest body)
		{
			var credential = new Credential(body.User, body.Password);
			// A false result is the only case answered with 401 and a reason phrase.
			if (!_mountCredentialAsker.SetCredentials(credential))
			{
				return ResponseMessage(new HttpResponseMessage(HttpStatusCode.Unauthorized) { ReasonPhrase = "Invalid user or password." });
			}
			return Ok();
		}

		[HttpDelete]
		[Route("mount-credentials")]
		public IHttpActionResult DeleteMountCredentials()
		{
			_mountHelper.ResetCredential();
			return Ok();
		}
	}

	public class UserMountCredentials
	{
		[JsonProperty("user", Required = Required.Always)]
		public string User { get; set; }
	}

	/// <summary>
	/// Inherits the required "user" field, so the POST body needs both user and password.
	/// </summary>
	public class UserMountCredentialsRequest : UserMountCredentials
	{
		[JsonProperty("password", Required = Required.Always)]
		public string Password { get; set; }
	}
}
