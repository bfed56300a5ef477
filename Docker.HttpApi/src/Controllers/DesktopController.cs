/*
 * Maps desktop actions (factory reset, data cleanup, engine switch and the feedback dialog) onto
 * the desktop service. Only cleanup returns the service's task, so only that request waits for its
 * work to finish. Reset and engine switch start their work and return without awaiting it.
 */
using Docker.ApiServices.Services;
using System;
using System.Threading.Tasks;
using System.Web.Http;
using Docker.Core;
using Newtonsoft.Json;

namespace Docker.HttpApi.Controllers
{
    public class DesktopController : ApiController
    {
        private readonly IDesktopService _desktopService;
        public DesktopController(IDesktopService desktopService)
        {
            _desktopService = desktopService;
        }

        [HttpPost]
        [Route("desktop/factory-reset")]
        public void Reset()
        {
            // The returned task is dropped, so the response goes out before the reset completes,
            // and a failure inside it does not reach the caller.
            _desktopService.ResetAsync();
        }

        [HttpPost]
        [Route("desktop/cleanup")]
        public Task CleanupAsync([FromBody] CleanupDataRequest request)
        {
            // Each flag selects one area of data to clean, and the request completes when the
            // service's task does.
            return _desktopService.CleanupAsync(request.HyperV, request.WSL2, request.WindowsContainers);
        }

        [HttpPost]
        [Route("desktop/switch-engine")]
        public void SwitchEngine(ContainerEngineSwitch containerEngine)
        {
            // A mode that does not parse to ContainerEngineMode leaves this null instead of
            // failing the request; the mode is parsed regardless of case.
            ContainerEngineMode? switchTo = null;
            if (Enum.TryParse(containerEngine.Mode, true, out ContainerEngineMode switchToValue))
            {
                switchTo = switchToValue;
            }
            // The service gets null when the mode did not parse: "Linux" gives Linux, while "mac"
            // gives null; the task is not awaited.
            _desktopService.SwitchDaemonAsync(switchTo);
        }

        [HttpGet]
        [Route("desktop/diagnose")]
        public void Diagnose()
        {
            _desktopService.OpenFeedbackDialog();
        }
    }

    public class ContainerEngineSwitch
    {
        [JsonProperty("mode")]
        public string Mode { get; set; }
    }


    public class CleanupDataRequest
    {
        [JsonProperty("hyperv")]
        public bool HyperV { get; set; }

        [JsonProperty("wsl2")]
        public bool WSL2 { get; set; }

        [JsonProperty("windowsContainers")]
        public bool WindowsContainers { get; set; }
    }
}
