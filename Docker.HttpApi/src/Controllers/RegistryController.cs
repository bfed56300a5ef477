/*
 * Exposes registry sign-in state to clients: the current user name, log-in and log-out, the auth
 * token, and a notice that the credential store changed. A missing login shows up as a 500 with a
 * JSON message from NotLoggedInResponse, not as an empty user. An empty token gives a 404. Log-in
 * with blank credentials opens the interactive login prompt instead of calling the registry.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Docker.ApiServices.Registries;
using Docker.ApiServices.UserPrompts;
using Docker.Core;
using Newtonsoft.Json;

namespace Docker.HttpApi.Controllers
{
    public class RegistryController : ApiController
    {
        private readonly IRegistry _registry;
        private readonly IPromptLogin _promptLogin;
        private readonly ILogger _logger = new Logger(typeof(RegistryController));
        public RegistryController(IRegistry registry, IPromptLogin promptLogin)
        {
            _registry = registry;
            _promptLogin = promptLogin;
        }

        [HttpGet]
        [Route("registry/user")]
        public IHttpActionResult GetUser()
        {
            // IsLoggedIn is read first, so UserName is fetched only when a user is logged in.
            if (_registry.IsLoggedIn)
            {
                var response = new RegistryUserResponse()
                {
                    UserName = _registry.UserName
                };
                return Ok(response);
            }
            else
            {
                return new NotLoggedInResponse();
            }
        }

        [HttpPost]
        [Route("registry/login")]
        public async Task<IHttpActionResult> LogIn(RegistryLogInRequest body)
        {
            // Both values must be non-empty to log in directly; a user name with an empty
            // password, for example, still goes to the prompt.
            if (string.IsNullOrEmpty(body.UserName) || string.IsNullOrEmpty(body.Password))
            {
                await _promptLogin.OpenAsync();
                return Ok();
            }

            // The reply waits for the log-in, so an exception from it goes to the exception
            // handler instead of producing 200.
            await _registry.LogIn(new Credential(body.UserName, body.Password));
            return Ok();
        }

        [HttpPost]
        [Route("registry/logout")]
        public IHttpActionResult LogOut()
        {
            _registry.LogOut();
            return Ok();
        }
        
        [HttpPost]
        [Route("registry/credstore-updated")]
        public IHttpActionResult OnCredstoreUpdated()
        {
            // The notification runs on a thread-pool task with its exceptions logged and
            // swallowed, so the reply is 200 straight away whatever the outcome.
            Task.Run(() => _registry.NotifyCredstoreChangedAsync().LogAndSwallowException(_logger));
            return Ok();
        }

        [HttpGet]
        [Route("registry/token")]
        public IHttpActionResult GetHubToken()
        {
            string authToken = _registry.GetAuthToken();

            // Null and empty both count as no token and give 404.
            if (string.IsNullOrEmpty(authToken))
            {
                return NotFound();
            }

            return Ok(authToken);
        }

        /// <summary>
        /// Builds the not-logged-in reply by hand so that it carries status 500 with a fixed JSON
        /// body.
        /// </summary>
        private class NotLoggedInResponse : IHttpActionResult
        {
            public Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
            {
                var httpResponseMessage = new HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError);
                httpResponseMessage.Content = new StringContent("{\"message\":\"not logged in\"}", Encoding.UTF8, "application/json");
                return Task.FromResult(httpResponseMessage);
            }
        }

        public class RegistryUserResponse
        {
            [JsonProperty("username", Required = Required.Always)]
            public string UserName { get; set; }
        }

        public class RegistryLogInRequest
        {
            [JsonProperty("username", Required = Required.Always)]
            public string UserName { get; set; }
            [JsonProperty("password", Required = Required.Always)]
            public string Password { get; set; }
        }
    }
}
