/*
 * Compares stored and proposed daemon JSON structurally and reports a single "Json" entry when
 * they differ, or null when they match.
 */
using Docker.Core;
using Newtonsoft.Json.Linq;

namespace Docker.ApiServices.Services.SettingsServices
{
    public class DaemonConfigValidator : IDaemonConfigValidator
    {
        private const string Group = "Daemon";

        public ValidationResult Validate(string currentSettings, string newSettings, ContainerEngineMode containerEngineMode)
        {
            return new ValidationResult(Group, JsonEqual(currentSettings, newSettings) ? null : new[] { "Json" }, true);
        }

        private static bool JsonEqual(string currentJson, string newJson)
        {
            // Both texts must be JSON objects, since JObject.Parse throws on invalid JSON or an
            // array; whitespace and property order do not affect the result.
            return JToken.DeepEquals(JObject.Parse(currentJson), JObject.Parse(newJson));
        }
    }
}
