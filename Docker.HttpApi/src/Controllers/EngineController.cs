/*
 * Lets callers start, stop, restart or switch the container engine. Each action starts the engine
 * operation first and awaits it only when the wait query flag is true. Either way the reply is 202
 * Accepted. Without wait, the reply goes out while the operation is still running, and its outcome
 * is not reported to the caller.
 */
using Docker.ApiServices.StateMachines;
using Docker.Core;
using Docker.Core.Backend;
using Docker.Core.Features;
using Docker.Core.Logging;
using System;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using Newtonsoft.Json;

namespace Docker.HttpApi.Controllers
{
    public class EngineController : ApiController
    {
        private readonly IEngines _engines;

        public EngineController(IEngines engines)
        {
            _engines = engines;
        }

        [HttpPost]
        [Route("engine/restart")]
        public async Task<IHttpActionResult> Post(bool wait = false)
        {
            // The operation starts here, before wait is checked, so it runs whether or not the
            // caller waits.
            var restart = _engines.RestartAsync();
            if (wait)
            {
                await restart;
            }
            return StatusCode(HttpStatusCode.Accepted);
        }

        [HttpPost]
        [Route("engine/start")]
        public async Task<IHttpActionResult> Start(bool wait = false)
        {
            var start = _engines.StartAsync();
            if (wait)
            {
                await start;
            }
            return StatusCode(HttpStatusCode.Accepted);
        }

        [HttpPost]
        [Route("engine/stop")]
        public async Task<IHttpActionResult> Stop(bool all = false, bool wait = false)
        {
            var stop = _engines.StopAsync(all);
            if (wait)
            {
                await stop;
            }
            return StatusCode(HttpStatusCode.Accepted);
        }

        [HttpPost]
        [Route("engine/switch/{engineType}")]
        public async Task<IHttpActionResult> SwitchTo(string engineType, bool wait = false)
        {
            ContainerEngineMode mode;
            // Matching is case-insensitive, so "Windows" and "WINDOWS" both select Windows mode.
            switch (engineType.ToLowerInvariant())
            {
                case "linux":
                    mode = ContainerEngineMode.Linux;
                    break;
                case "windows":
                    mode = ContainerEngineMode.Windows;
                    break;
                default:
                    // An unknown type throws before any switch starts, so the exception handler
                    // registered in Server deals with it and no 202 is sent.
                    throw new FormatException("Unrecognized engine mode " + engineType);
            }
            var switchTask = _engines.SwitchDaemonAsync(mode);
            if (wait)
            {
                await switchTask;
            }
            return StatusCode(HttpStatusCode.Accepted);
        }
    }
}
