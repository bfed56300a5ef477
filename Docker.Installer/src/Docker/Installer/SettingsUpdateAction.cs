/*
 * Install step that sets one named value in the settings JSON file. DoAsync reads the existing
 * file, treating a missing or empty file as "{}". It stamps settingsVersion, sets the value and
 * rewrites the whole file. FromJson builds the step from a manifest entry, and an
 * installer-supplied custom value for the same name replaces the manifest's value.
 */
using System.IO;
using Newtonsoft.Json.Linq;

using Docker.Core.Logging;
using Docker.Core.UpdateDownloader;

using Docker.Installer.Analytics;
using System.Threading;
using System.Threading.Tasks;

namespace Docker.Installer
{
    public class SettingsUpdateAction : IStep
    {
        private const int SettingsVersion = 16;

        public string SettingName { get; set; }

        public string SettingValue { get; set; }

        public ILogger Log { get; set; }

        public bool IsOptional { get; set; }

        public bool Enabled { get; set; }

        public string BasePath { get; set; }

        public UninstallInfo Info { get; set; }

        public IAnalytics Analytics { get; set; }

        public string Description { get; set; }

        public WindowsOSVersionPredicate OSCondition { get; private set; }

        public Task DoAsync(CancellationToken cancelToken)
        {
            var originalJsonSettings = "{}";
            // The length check keeps JObject.Parse from failing on an empty file.
            if (File.Exists(Paths.SettingsJson) && new FileInfo(Paths.SettingsJson).Length > 0)
            {
                originalJsonSettings = File.ReadAllText(Paths.SettingsJson);
            }
            var jsonSettings = JObject.Parse(originalJsonSettings);

            // The version is written on every run, replacing whatever settingsVersion the file
            // held.
            jsonSettings["settingsVersion"] = JToken.FromObject(SettingsUpdateAction.SettingsVersion);

            // The value is always stored as a JSON string, so "true" is written as the text
            // "true", not a boolean.
            jsonSettings[this.SettingName] = JToken.FromObject(this.SettingValue);

            File.WriteAllText(Paths.SettingsJson, jsonSettings.ToString());
            return Task.CompletedTask;
        }

        public Task UndoAsync()
        {
            return Task.CompletedTask; // No-op, changed settings will be overwritten by the backend anyway.
        }

        public static SettingsUpdateAction FromJson(JToken jobj, InstallerSettings installerSettings)
        {
            var settingName = jobj.Value<string>("settingName") ?? "";
            var settingValue = ParseValue(settingName, installerSettings);

            var enabled = true;
            // A non-empty custom value, say "foo" mapped to "bar", gives value "bar" with Enabled
            // forced true, and the manifest's settingValue and enabled are ignored. A custom value
            // of "" is treated like no custom value.
            if (settingValue == "")
            {
                settingValue = jobj.Value<string>("settingValue") ?? "";
                enabled = jobj.Value<bool>("enabled");
            }

            return new SettingsUpdateAction
            {
                SettingName = settingName,
                SettingValue = settingValue,
                Description = jobj.Value<string>("description") ?? "",
                IsOptional = jobj.Value<bool>("optional"),
                Enabled = enabled,
                OSCondition = WindowsOSVersionPredicate.ParseOrNull(jobj.Value<string>("osCondition"))
            };
        }


        /// <summary>
        /// Returns "" when CustomSettings has no entry for the name, which FromJson reads as "use
        /// the manifest's value".
        /// </summary>
        private static string ParseValue(string settingName, InstallerSettings installerSettings)
        {
            if (!installerSettings.InstallSettings.CustomSettings.TryGetValue(settingName, out string parsedValue))
            {
                return "";
            }
            return parsedValue;
        }
    }
}
