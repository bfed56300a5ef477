/*
 * Serves the general settings, the Linux daemon options JSON, the list of WSL 2 distro names and
 * the default enterprise configuration. Reads and writes go through the settings service. Failures
 * become a SettingsErrorResponse whose HTTP status depends on the exception type.
 * CreateErrorResponse logs the exception and attaches the current settings when it can still read
 * them.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using Docker.ApiServices.DaemonOpts;
using Docker.ApiServices.Services;
using Docker.ApiServices.Services.Resources;
using Docker.ApiServices.WSL2;
using Docker.Core;

namespace Docker.HttpApi.Controllers
{
    public class SettingsController : ApiController
    {
        private readonly ISettingsService _settingsService;
        private readonly IDaemonOptionsLoader _daemonOptionsLoader;
        private readonly IWslDistroInfoProvider _wslDistroInfoProvider;
        private readonly Logger _logger = new Logger(typeof(SettingsController));

        public SettingsController(
            ISettingsService settingsService,
            IDaemonOptionsLoader daemonOptionsLoader,
            IWslDistroInfoProvider wslDistroInfoProvider)
        {
            _settingsService = settingsService;
            _daemonOptionsLoader = daemonOptionsLoader;
            _wslDistroInfoProvider = wslDistroInfoProvider;
        }

        [HttpGet]
        [Route("settings/linux-daemon")]
        public HttpResponseMessage GetLinuxDaemonJson()
        {
            // The loader already returns JSON text, so it is written as raw string content;
            // returning it through Ok would serialize it again as a quoted JSON string.
            var json = _daemonOptionsLoader.GetAsJson(ContainerEngineMode.Default);
            var response = Request.CreateResponse(HttpStatusCode.OK);
            response.Content = new StringContent(json, Encoding.UTF8, "application/json");
            return response;
        }

        [HttpGet]
        [Route("settings/wsl2-distros")]
        public async Task<IHttpActionResult> GetWsl2DistrosAsync()
        {
            var distros = await _wslDistroInfoProvider.GetAllWslDistrosAsync();
            // Keeps only WSL 2 or later distros, drops Docker Desktop's own distros, sorts by name
            // and returns the names alone.
            return Ok(distros
                .WithWsl2PlusOnly()
                .WithoutDockerDesktopDistros()
                .OrderBy(d => d.Name)
                .Select(d => d.Name));
        }

        [HttpGet]
        [Route("settings")]
        public IHttpActionResult Get()
        {
            try
            {
                var settings = _settingsService.Get();
                return Ok(settings);
            }
            catch (Exception exception)
            {
                // Any failure while reading settings yields 500 with the Unknown type, the message
                // as Reason and the full exception text as Details; unlike CreateErrorResponse, no
                // settings are attached.
                return Content(HttpStatusCode.InternalServerError, new SettingsErrorResponse
                {
                    Type = SettingsErrorResponse.ErrorType.Unknown,
                    Reason = exception.Message,
                    Details = exception.ToString()
                });
            }
        }

        [HttpPost]
        [Route("settings")]
        public async Task<IHttpActionResult> Post(SettingsResource settings)
        {
            try
            {
                // The body is whatever SetAsync returns. The catch clauses below go from specific
                // to general, so locked changes map to 401 and validation failures map to 400
                // before the fallback 500 is reached.
                var lockedSettings = await _settingsService.SetAsync(settings);
                return Ok(lockedSettings);
            }
            catch (SettingsLockedException ex)
            {
                return Content(
                    HttpStatusCode.Unauthorized,
                    CreateErrorResponse(
                        SettingsErrorResponse.ErrorType.LockedChanges,
                        "Attempted to change locked settings",
                        ex));
            }
            catch (SettingsValidationException ex)
            {
                return Content(
                    HttpStatusCode.BadRequest,
                    CreateErrorResponse(
                        SettingsErrorResponse.ErrorType.Validation,
                        "Validation failed",
                        ex));
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message + Environment.NewLine + ex.StackTrace);
                return Content(
                    HttpStatusCode.InternalServerError,
                    CreateErrorResponse(
                        SettingsErrorResponse.ErrorType.Unknown,
                        ex.Message,
                        ex));
            }
        }

        [HttpGet]
        [Route("settings/default-admin")]
        public EnterpriseConfigurationFile GetDefaultAdmin()
        {
            // Returns the built-in default enterprise configuration, independent of the stored
            // settings.
            return EnterpriseConfigurationFile.Default();
        }

        /// <summary>
        /// Logs the exception, builds the error body and tries to attach the current settings; Url
        /// stays null here because no caller passes it.
        /// </summary>
        private SettingsErrorResponse CreateErrorResponse(
            SettingsErrorResponse.ErrorType errorType, string reason, Exception ex, string url = null)
        {
            _logger.Error(ex.Message + Environment.NewLine + ex.StackTrace);
            var response = new SettingsErrorResponse
            {
                Type = errorType,
                Reason = reason,
                Details = ex.ToString(),
                Url = url
            };
            try
            {
                // Reading the settings can fail for the same reason the request failed; any
                // exception leaves Settings unset, and the error response is still returned.
                response.Settings = _settingsService.Get();
            }
            catch
            {
                // ignored as it's best effort to supply more info on the error.
            }

            return response;
        }
    }
}
