/*
 * Sends a templates-info analytics event whose payload counts the application and service
 * templates the CLI lists and the repositories in its template config. TrackApplicationTemplates
 * builds the payload with GetTrackingMetadata and passes it to the analytics sink. It swallows
 * every failure, so tracking never interrupts its caller. GetTrackingMetadata runs its two CLI
 * commands in order and stops at the first one that exits non-zero.
 */
using Docker.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Docker.ApiServices.Analytics
{
    public class ApplicationTemplatesTracking
    {
        private readonly IDesktopDockerCli _cli;
        private readonly IAnalytics _analytics;
        private readonly ILogger _logger = new Logger(typeof(ApplicationTemplatesTracking));

        public ApplicationTemplatesTracking(IDesktopDockerCli cli, IAnalytics analytics)
        {
            _cli = cli;
            _analytics = analytics;
        }

        /// <summary>
        /// Any exception from building or sending the payload is logged at info level and dropped;
        /// a Win32Exception gets its own message.
        /// </summary>
        public void TrackApplicationTemplates()
        {
            try
            {
                _analytics.Track(AnalyticEvents.EventTemplatesInfo, GetTrackingMetadata());
            }
            catch (Win32Exception)
            {
                _logger.Info("Docker template not found, skipping analytics.");
            }
            catch (Exception ex)
            {
                _logger.Info($"Error trying to track docker template, skipping analytics: {ex.Message}");
            }
        }

        public IDictionary<string, object> GetTrackingMetadata()
        {
            var templateList = _cli.Run("template ls --format json");
            // A failing command returns an empty dictionary instead of throwing, so an event with
            // no properties is still tracked.
            if (templateList.ExitCode != 0)
            {
                _logger.Info("Cannot list templates");
                return new Dictionary<string, object>();
            }

            var lsOutput = templateList.StandardOutput;
            var listing = JsonConvert.DeserializeObject<IEnumerable<Dictionary<string, string>>>(lsOutput);

            var config = _cli.Run("template config view --format json");
            if (config.ExitCode != 0)
            {
                _logger.Info("Cannot view template config");
                return new Dictionary<string, object>();
            }

            var viewOutput = config.StandardOutput.Replace("json", "");
            var teamplateConfigView =
                JsonConvert.DeserializeObject<Dictionary<string, object>>(viewOutput);

            var parsed = new Dictionary<string, object>();
            // Each listing entry needs a "type" key or the indexer throws, and that exception
            // reaches TrackApplicationTemplates. Example: entries typed application, application
            // and service give counts 2 and 1.
            parsed.Add("template_applications_count", listing.Count(ls => ls["type"] == "application"));
            parsed.Add("template_services_count", listing.Count(ls => ls["type"] == "service"));
            parsed.Add("template_repositories_count", (teamplateConfigView["repositories"] as IEnumerable<object>).Count());

            return parsed;
        }
    }
}
