/*
 * Serializes an exception into a JSON error object and writes it to a given path, doing nothing
 * when no path is given. Write fills two nested encoding classes whose fixed type strings and JSON
 * property names set the output shape. The stack trace is split into one array entry per line.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Docker.Installer
{
    // Writes the installer's structured failure object as JSON. Error-file write failures are best effort.
    internal static class InstallerErrorFile
    {
        public static void Write(string path, Exception ex)
        {
            if (string.IsNullOrEmpty(path)) { return; }
            try
            {
                var payload = new DockerDesktopErrorEncoding
                {
                    Component = "installer",
                    OriginalError = new BasicErrorEncoding
                    {
                        Description = ex.Message,
                        Stacktrace = SplitStack(ex.StackTrace),
                    },
                };
                // Overwrites any existing file at path. Any failure while building or writing the
                // payload is handled by the catch below.
                File.WriteAllText(path, JsonConvert.SerializeObject(payload));
            }
            catch (Exception inner)
            {
                // Best effort, but report the failure on stderr.
                try { Console.Error.WriteLine("InstallerErrorFile.Write failed for " + path + ": " + inner.Message); }
                catch { }
            }
        }

        /// <summary>
        /// Splits on '\n' and strips a trailing '\r', so both CRLF and LF traces give one entry per
        /// line, and blank lines are dropped. Null or empty input returns null, and the Stacktrace
        /// attribute then omits the field from the JSON.
        /// </summary>
        private static string[] SplitStack(string stack)
        {
            if (string.IsNullOrEmpty(stack)) { return null; }
            return stack.Split(new[] { '\n' })
                .Select(s => s.TrimEnd('\r'))
                .Where(s => s.Length > 0)
                .ToArray();
        }

        private class DockerDesktopErrorEncoding
        {
            /// <summary>
            /// Getter-only with a fixed value, so every written file carries the same type tag.
            /// </summary>
            [JsonProperty("type")]
            public string Type { get; } = "*errordef.dockerDesktopError";

            [JsonProperty("component")]
            public string Component { get; set; }

            [JsonProperty("originalError")]
            public BasicErrorEncoding OriginalError { get; set; }
        }

        private class BasicErrorEncoding
        {
            [JsonProperty("type")]
            public string Type { get; } = "*errors.errorString";

            [JsonProperty("description")]
            public string Description { get; set; }

            [JsonProperty("stacktrace", NullValueHandling = NullValueHandling.Ignore)]
            public string[] Stacktrace { get; set; }
        }
    }
}
