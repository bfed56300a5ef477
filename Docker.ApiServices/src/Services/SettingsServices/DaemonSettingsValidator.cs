using Docker.Core;
using Newtonsoft.Json.Linq;

namespace Docker.ApiServices.Services.SettingsServices
{
    public class DaemonSettingsValidator : IDaemonSettingsValidator
    {
        private const string Group = "Daemon";

        private readonly IEnterpriseConfigurationFileLoader _enterpriseConfigurationFileLoader;

        public DaemonSettingsValidator(IEnterpriseConfigurationFileLoader enterpriseConfigurationFileLoader)
        {
            _enterpriseConfigurationFileLoader = enterpriseConfigurationFileLoader;
        }

        public ValidationResult Validate(Resources.LockDaemonSettingsResource currentSettings, string newSettings, ContainerEngineMode containerEngineMode)
        {
            try
            {
                // Semantic JSON comparison, so whitespace or key order changes alone succeed without
                // parsing options or checking policy; text that is not JSON fails in the catch below.
                if (JsonEqual(currentSettings.Json, newSettings))
                {
                    return new ValidationResult(Group)
                    {
                        IsSuccess = true
                    };
                }

                var newDaemonOptions = new DaemonOptions(newSettings);

                var configurationFile = _enterpriseConfigurationFileLoader.Get();
                // With no enterprise configuration file, no policy check runs; a policy violation
                // throws and lands in the catch below.
                configurationFile?.VerifyDaemonOptions(containerEngineMode, newDaemonOptions);

                // If parsing the options changed the JSON, the result flags the "Json" field as
                // modified.
                return new ValidationResult(Group, true, JsonEqual(newDaemonOptions.Json, newSettings) ? null : new[] { "Json" });
            }
            catch
            {
                return new ValidationResult(Group);
            }
        }

        private static bool JsonEqual(string currentJson, string newJson)
        {
            return JToken.DeepEquals(
                JObject.Parse(currentJson),
                JObject.Parse(newJson));
        }
    }
}
