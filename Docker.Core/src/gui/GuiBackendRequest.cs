/*
 * Maps the GUI's JSON request body onto properties through Newtonsoft.Json, using the lowercase
 * key given on each property. Handlers read whichever fields the command needs. Keys missing from
 * the JSON leave strings null and booleans false.
 */
using System;

using Newtonsoft.Json;

namespace Docker.Core.gui
{
    public class GuiBackendRequest
    {
        [JsonProperty("command")]
        public string Command { get; set; }

        [JsonProperty("setstate")]
        public string SetState { get; set; }

        [JsonProperty("getstate")]
        public string GetState { get; set; }

        /// <summary>
        /// Missing keys read as false, so `false` does not tell an absent flag apart from an
        /// explicit one.
        /// </summary>
        [JsonProperty("disable")]
        public bool Disable { get; set; }

        [JsonProperty("enable")]
        public bool Enable { get; set; }

        [JsonProperty("reset")]
        public bool Reset { get; set; }

        [JsonProperty("archive")]
        public string Archive { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("details")]
        public string Details { get; set; }

        [JsonProperty("severity")]
        public string Severity { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }
    }
}
