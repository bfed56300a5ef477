/*
 * Plain data holders for backend pause state, backend events and update-check results, with no
 * behavior of their own.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.NetworkInformation;
using Docker.Core.Di;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Docker.Core.GoBackend
{
    public class BackendState
    {
        /// <summary>
        /// A new instance reports not paused, with empty pause text and error rather than null.
        /// </summary>
        public bool IsPaused = false;
        public string PauseText = "";
        public string PauseError = "";
    }

    public class Event
    {
        public long Timestamp;
        public string Content;
        public string Docker;
        public string Kubernetes;
        public string Error;
    };

    public class UpdateCheckState
    {
        /// <summary>
        /// Every update-check value, including version and build, is kept as a string.
        /// </summary>
        public string UpdateStatus { get; set; }
        public string TargetURL { get; set; }
        public string TargetVersion { get; set; }
        public string TargetBuild { get; set; }
        public string Highlights { get; set; }
        public string FallbackURL { get; set; }
    }
}
