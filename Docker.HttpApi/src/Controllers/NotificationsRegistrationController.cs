/*
 * Registers and unregisters notification clients by named pipe. Registration strips the local pipe
 * path prefix so the pool receives a bare pipe name. It then awaits the connection and turns any
 * failure into a 400 carrying the exception type and message.
 */
using System;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using Docker.ApiServices.Notifications;
using Docker.Core;

namespace Docker.HttpApi.Controllers
{
    public class NotificationsRegistrationController : ApiController
    {
        private readonly INotificationsClientPool _notificationsService;
        private readonly ILogger _logger = new Logger(typeof(NotificationsRegistrationController));
        /// <summary>
        /// The escaped literal is \\.\pipe\, the prefix of a local named pipe path.
        /// </summary>
        private readonly string _pipePrefix = "\\\\.\\pipe\\";

        public NotificationsRegistrationController(INotificationsClientPool notificationsService)
        {
            _notificationsService = notificationsService;
        }

        [HttpPost]
        [Route("notifications/subscriptions")]
        public async Task<IHttpActionResult> PostNewClient(SubscriptionPayload payload)
        {
            var pipeName = payload.Address;
            // For example, "\\.\pipe\events" becomes "events", while "events" is passed on
            // unchanged; the check is case-sensitive.
            if (pipeName.StartsWith(_pipePrefix))
            {
                pipeName = pipeName.Substring(_pipePrefix.Length);
            }

            try
            {
                await _notificationsService.RegisterClientPipe(pipeName);
            }
            catch (Exception e)
            {
                var errMessage = $"Could not connect to requested named pipe: {pipeName}. Is the server listening? {e.GetType()}: {e.Message}";
                _logger.Error(errMessage);
                return BadRequest(errMessage);
            }

            return Ok();
        }

        [HttpDelete]
        [Route("notifications/subscriptions")]
        public IHttpActionResult DeleteClient(string address)
        {
            // The address is passed on as given, without the prefix stripping done at
            // registration.
            _notificationsService.UnregisterClientPipe(address);

            return Ok();
        }

    }

    public class SubscriptionPayload
    {
        public string Address { get; set; }
    }
}
