using System;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Docker.Core
{
    /// <summary>
    /// Administrator-enforced settings read from JSON. Each Lockable pairs a value with a lock
    /// flag, and locked values win over user settings on every override pass.
    /// </summary>
    public class EnterpriseConfigurationFile
    {
        public class LinuxVMConfiguration
        {
            [JsonProperty("cpus")]
            public Lockable<int> Cpus { get; set; } = new Lockable<int>(EnterpriseConfigurationFile.Defaults.Cpus);

            [JsonProperty("memoryMiB")]
            public Lockable<int> MemoryMiB { get; set; } = new Lockable<int>(EnterpriseConfigurationFile.Defaults.MemoryMiB);

            [JsonProperty("swapMiB")]
            public Lockable<int> SwapMiB { get; set; } = new Lockable<int>(EnterpriseConfigurationFile.Defaults.SwapMiB);

            [JsonProperty("dataFolder")]
            public Lockable<string> DataFolder { get; set; } = new Lockable<string>(EnterpriseConfigurationFile.Defaults.DataFolder);

            [JsonProperty("diskSizeMiB")]
            public Lockable<long> DiskSizeMiB { get; set; } = new Lockable<long>(EnterpriseConfigurationFile.Defaults.DiskSizeMiB);

            [JsonProperty("socksProxyPort")]
            public Lockable<int> SocksProxyPort { get; set; } = new Lockable<int>(EnterpriseConfigurationFile.Defaults.SocksProxyPort);

            [JsonProperty("vpnkitCIDR")]
            public Lockable<string> VpnkitCIDR { get; set; } = new Lockable<string>(EnterpriseConfigurationFile.Defaults.VpnkitCIDR);

            [JsonProperty("useDnsForwarder")]
            public Lockable<bool> UseDnsForwarder { get; set; } = new Lockable<bool>(EnterpriseConfigurationFile.Defaults.UseDnsForwarder);

            [JsonProperty("dns")]
            public Lockable<string> DNS { get; set; } = new Lockable<string>(EnterpriseConfigurationFile.Defaults.DNS);

            [JsonProperty("dockerDaemonOptions")]
            public Dictionary<string, Lockable<object>> DockerDaemonOptions { get; set; } = new Dictionary<string, Lockable<object>>();
        }

        public class WindowsConfiguration
        {
            [JsonProperty("dockerDaemonOptions")]
            public Dictionary<string, Lockable<object>> DockerDaemonOptions { get; set; } = new Dictionary<string, Lockable<object>>();
        }

        public class ProxyConfiguration
        {
            [JsonProperty("http")]
            public string Http;
            [JsonProperty("https")]
            public string Https;
            [JsonProperty("exclude")]
            public string Exclude;
        }


        public class KubernetesConfiguration
        {
            [JsonProperty("enabled")]
            public Lockable<bool> Enabled { get; set; } = new Lockable<bool>(EnterpriseConfigurationFile.Defaults.KubernetesEnabled);

            [JsonProperty("showSystemContainers")]
            public Lockable<bool> ShowSystemContainers { get; set; } = new Lockable<bool>(EnterpriseConfigurationFile.Defaults.ShowKubernetesSystemContainers);

            [JsonProperty("podNetworkCIDR")]
            public Lockable<string> PodNetworkCIDR { get; set; } = new Lockable<string>();

            [JsonProperty("serviceCIDR")]
            public Lockable<string> ServiceCIDR { get; set; } = new Lockable<string>();
        }

        [JsonIgnore]
        private readonly Logger _logger = new Logger("EnterpriseConfigurationFile");

        /// <summary>
        /// Fresh Settings instance supplying the fallback values for every field that the file
        /// omits.
        /// </summary>
        private static readonly Settings Defaults = new Settings();

        [JsonProperty("configurationFileVersion")]
        public int ConfigurationFileVersion { get; set; } = 2;

        [JsonProperty("engine")]
        public Lockable<string> Engine { get; set; } = new Lockable<string>();

        [JsonProperty("analyticsEnabled")]
        public Lockable<bool> AnalyticsEnabled { get; set; } = new Lockable<bool>(EnterpriseConfigurationFile.Defaults.AnalyticsEnabled);

        [JsonProperty("autoStart")]
        public Lockable<bool> AutoStart { get; set; } = new Lockable<bool>(EnterpriseConfigurationFile.Defaults.AutoStart);

        [JsonProperty("exposeDockerAPIOnTCP2375")]
        public Lockable<bool> ExposeDockerAPIOnTCP2375 { get; set; } = new Lockable<bool>(EnterpriseConfigurationFile.Defaults.ExposeDockerAPIOnTCP2375);

        /// <summary>
        /// Treat only rooted paths as valid. IsPathRooted can throw on illegal characters, which
        /// counts as invalid rather than failing the whole load.
        /// </summary>
        private bool IsPathValid(string path)
        {
            try
            {
                return System.IO.Path.IsPathRooted(path);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs once after deserialization. It expands %USERPROFILE% and %USERNAME%, drops unusable
        /// paths and canonicalizes the rest, so later comparisons with user settings see one form.
        /// </summary>
        internal EnterpriseConfigurationFile Validate()
        {
            string dataFolder = LinuxVM?.DataFolder?.Value;
            if (dataFolder != null)
            {
                var expandedPath = ExpandBuiltInVars(dataFolder);
                if (IsPathValid(expandedPath))
                {
                    LinuxVM.DataFolder = new Lockable<string>(CanonicalizePath.Ensure(expandedPath), LinuxVM.DataFolder.IsLocked);
                }
                else
                {
                    // An invalid data folder becomes an empty, unlocked Lockable, so the user's
                    // own folder is kept instead of an unusable path.
                    LinuxVM.DataFolder = new Lockable<string>();
                }
            }

            var directories = FilesharingDirectories?.Value;
            if (directories != null)
            {
                // Named pipe paths skip canonicalization and are kept as written. The lock flag is
                // carried over from the original entry.
                FilesharingDirectories = new Lockable<List<string>>(
                    directories
                        .Select(path => ExpandBuiltInVars(path))
                        .Where(path => IsPathValid(path))
                        .Select(path => path.StartsWith(@"\\.\pipe\") ? path : CanonicalizePath.Ensure(path))
                        .ToList(),
                    FilesharingDirectories.IsLocked);
                // Sorted so the list has a stable order regardless of how the administrator wrote
                // it.
                FilesharingDirectories.Value.Sort();
            }
            return this;
        }

        [JsonProperty("registries")]
        public Lockable<Dictionary<string, string>> Registries { get; set; } = new Lockable<Dictionary<string, string>>();

        [JsonProperty("dockerCliOptions")]
        public Dictionary<string, Lockable<object>> DockerCliOptions { get; set; } = new Dictionary<string, Lockable<object>>();

        [JsonProperty("proxy")]
        public Lockable<ProxyConfiguration> Proxy { get; set; } = new Lockable<ProxyConfiguration>();

        [JsonProperty("linuxVM")]
        public LinuxVMConfiguration LinuxVM { get; set; } = new LinuxVMConfiguration();

        [JsonProperty("windows")]
        public WindowsConfiguration Windows { get; set; } = new WindowsConfiguration();

        [JsonProperty("kubernetes")]
        public KubernetesConfiguration Kubernetes { get; set; } = new KubernetesConfiguration();

        [JsonProperty("filesharingDirectories")]
        public Lockable<List<string>> FilesharingDirectories { get; set; }

        /// <summary>
        /// Create a default configuration file.
        /// </summary>
        public static EnterpriseConfigurationFile Default()
        {
            EnterpriseConfigurationFile file = new EnterpriseConfigurationFile();
            // The default file deliberately leaves the data folder null and unlocked, so it
            // overrides nothing.
            file.LinuxVM.DataFolder = new Lockable<string>(null, false);
            // By default only the user profile is shared, and that choice is locked.
            file.FilesharingDirectories = new Lockable<List<string>>(new List<string> { "%USERPROFILE%" }, true);
            return file;
        }

        /// <summary>
        /// Override the given Docker settings with those in the enterprise configuration file that have been
        /// marked as locked when loading the file.
        /// </summary>
        public void OverrideLockedSettings(Settings settings)
        {
            OverrideSettings(settings, true);
        }

        /// <summary>
        /// Override the given Docker settings with all those in the enterprise configuration file that can be
        /// overridden.
        /// </summary>
        public void OverrideAllSettings(Settings settings)
        {
            OverrideSettings(settings, false);
        }

        /// <summary>
        /// Returns the enforced list when it is locked, otherwise the given list. A null result
        /// becomes an empty list, never null.
        /// </summary>
        public List<string> OverrideLockedFilesharing(List<string> list)
        {
            return OverrideIfRequired(FilesharingDirectories, list, true) ?? new List<string>();
        }

        /// <summary>
        /// With onlyLocked, only locked values replace settings. Otherwise every value that
        /// CanOverride allows replaces them.
        /// </summary>
        private void OverrideSettings(Settings settings, bool onlyLocked)
        {
            SelectEngine(settings, onlyLocked);

            // Forced off on every pass, whatever the file contains.
            settings.UseCloudCli = false;

            settings.AnalyticsEnabled = OverrideIfRequired(AnalyticsEnabled, settings.AnalyticsEnabled, onlyLocked);
            settings.AutoStart = OverrideIfRequired(AutoStart, settings.AutoStart, onlyLocked);
            settings.ExposeDockerAPIOnTCP2375 = OverrideIfRequired(ExposeDockerAPIOnTCP2375, settings.ExposeDockerAPIOnTCP2375, onlyLocked);

            if (LinuxVM != null)
            {
                settings.MemoryMiB = OverrideIfRequired(LinuxVM.MemoryMiB, settings.MemoryMiB, onlyLocked);
                settings.SwapMiB = OverrideIfRequired(LinuxVM.SwapMiB, settings.SwapMiB, onlyLocked);
                settings.Cpus = OverrideIfRequired(LinuxVM.Cpus, settings.Cpus, onlyLocked);
                settings.DiskSizeMiB = OverrideIfRequired(LinuxVM.DiskSizeMiB, settings.DiskSizeMiB, onlyLocked);
                settings.DataFolder = OverrideIfRequired(LinuxVM.DataFolder, settings.DataFolder, onlyLocked);
                settings.VpnkitCIDR = OverrideIfRequired(LinuxVM.VpnkitCIDR, settings.VpnkitCIDR, onlyLocked);
                // Proxy settings are applied only inside the LinuxVM branch, so a null LinuxVM
                // also skips the proxy.
                ChangeProxySettings(settings, onlyLocked);
                settings.DNS = OverrideIfRequired(LinuxVM.DNS, settings.DNS, onlyLocked);
                settings.UseDnsForwarder = OverrideIfRequired(LinuxVM.UseDnsForwarder, settings.UseDnsForwarder, onlyLocked);
            }

            if (Kubernetes != null)
            {
                settings.KubernetesEnabled = OverrideIfRequired(Kubernetes.Enabled, settings.KubernetesEnabled, onlyLocked);
                settings.ShowKubernetesSystemContainers = OverrideIfRequired(Kubernetes.ShowSystemContainers, settings.ShowKubernetesSystemContainers, onlyLocked);
            }

            settings.FilesharingDirectories = OverrideIfRequired(FilesharingDirectories, settings.FilesharingDirectories, onlyLocked) ?? new List<string>();
        }

        /// <summary>
        /// Change settings.OverrideProxy* if a proxy has been enforced.
        /// </summary>
        /// <param name="settings">Settings to change</param>
        /// <param name="onlyLocked">Whether to check for whether the file's proxy settings are locked</param>
        private void ChangeProxySettings(Settings settings, bool onlyLocked)
        {
            // Nothing to apply when the proxy is absent, or when only locked values count and the
            // proxy is unlocked.
            if (Proxy == null || Proxy.Value == null || (onlyLocked && !Proxy.IsLocked))
            {
                return;
            }

            if (Proxy.Value.Http != null || Proxy.Value.Https != null || Proxy.Value.Exclude != null)
            {
                // Make sure settings will not be ignored
                settings.ProxyHttpMode = true;

                settings.OverrideProxyHttp = Proxy.Value.Http ?? Defaults.OverrideProxyHttp;
                settings.OverrideProxyHttps = Proxy.Value.Https ?? Defaults.OverrideProxyHttps;
                settings.OverrideProxyExclude = Proxy.Value.Exclude ?? Defaults.OverrideProxyExclude;
            }
        }

        /// <summary>
        /// A null option always keeps the original value. Whether the file's value is taken depends
        /// on ShouldOverride or CanOverride, chosen by onlyLocked.
        /// </summary>
        private T OverrideIfRequired<T>(ILockable<T> option, T originalValue, bool onlyLocked)
        {
            if (option == null)
            {
                return originalValue;
            }

            if (onlyLocked ? option.ShouldOverride() : option.CanOverride())
            {
                return option.Value;
            }
            else
            {
                return originalValue;
            }
        }

        /// <summary>
        /// Only these two placeholders are expanded. Any other %VAR% text is left as written.
        /// </summary>
        private static string ExpandBuiltInVars(string path)
        {
            path = path.Replace("%USERPROFILE%", System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile));
            path = path.Replace("%USERNAME%", System.Environment.UserName);
            return path;
        }

        private void SelectEngine(Settings settings, bool onlyLocked)
        {
            if (Engine == null)
            {
                return;
            }

            if (onlyLocked ? Engine.ShouldOverride() : Engine.CanOverride())
            {
                // The comparison ignores case, so "windows" also selects Windows containers. Any
                // other value selects Linux.
                settings.UseWindowsContainers = StringComparer.CurrentCultureIgnoreCase.Equals(Engine.Value, "Windows");
            }
        }

        /// <summary>
        /// Rewrites the daemon JSON so that keys present in the enforced config take the config's
        /// value.
        /// </summary>
        public void OverrideDaemonOptions(ContainerEngineMode mode, DaemonOptions options)
        {
            options.Json = OverrideOptions(options.Json, GetDaemonConfig(mode));
        }

        /// <summary>
        /// Unlike the override, this replaces only the keys the config marks as locked and keeps
        /// the user's value for unlocked ones.
        /// </summary>
        public void VerifyDaemonOptions(ContainerEngineMode mode, DaemonOptions options)
        {
            options.Json = VerifyJsonOptions(options.Json, GetDaemonConfig(mode));
        }

        public void OverrideCliOptions(CliOptions options)
        {
            options.Json = OverrideOptions(options.Json, DockerCliOptions);
        }

        public void VerifyCliOptions(CliOptions options)
        {
            options.Json = VerifyJsonOptions(options.Json, DockerCliOptions);
        }

        /// <summary>
        /// Returns a new Json object that keeps the current value for keys that are not locked, and as
        /// the enforced config otherwise.
        /// </summary>
        /// <param name="options">Current Json object</param>
        /// <param name="config">Enforced options</param>
        /// <returns></returns>
        private string VerifyJsonOptions(string options, Dictionary<string, Lockable<object>> config)
        {
            if (config == null)
            {
                return options;
            }

            // Options must be a JSON object. A null or unparsable string makes json null or throws
            // here.
            var json = JsonConvert.DeserializeObject<Dictionary<string, object>>(options);
            var newJson = json
                .Where(a => !config.ContainsKey(a.Key) || !config[a.Key].IsLocked)
                .ToList()
                .ToDictionary(a => a.Key, a => a.Value);

            return ProcessRemainingKeysAndSerialize(config, json, newJson);
        }

        /// <summary>
        /// Override a Docker configuration object with an enforced config.
        /// Returns a new Json object that keeps the current value for keys that are not in config,
        /// and as the enforced config otherwise.
        /// </summary>
        /// <param name="input">Current Json object</param>
        /// <param name="config">Enforced options</param>
        /// <returns></returns>
        private string OverrideOptions(string input, Dictionary<string, Lockable<object>> config)
        {
            if (config == null)
            {
                return input;
            }

            var json = JsonConvert.DeserializeObject<Dictionary<string, object>>(input);
            // Drops every key the config mentions, locked or not, so
            // ProcessRemainingKeysAndSerialize can refill them from the config.
            var newJson = json.Where(a => !config.ContainsKey(a.Key)).ToList().ToDictionary(a => a.Key, a => a.Value);
            return ProcessRemainingKeysAndSerialize(config, json, newJson);
        }

        private Dictionary<string, Lockable<object>> GetDaemonConfig(ContainerEngineMode mode)
        {
            switch (mode)
            {
                case ContainerEngineMode.Linux:
                    return LinuxVM?.DockerDaemonOptions;
                case ContainerEngineMode.Windows:
                    return Windows?.DockerDaemonOptions;
                default:
                    // Any mode other than Linux or Windows has no daemon config and is rejected.
                    throw new DockerException("Invalid mode, must be Linux or Windows");
            }
        }

        /// <summary>
        /// Add all keys in the enforced config that are not there yet.
        /// </summary>
        /// <param name="config">Enforced options</param>
        /// <param name="json">Initial Json object</param>
        /// <param name="newJson">New Json object</param>
        /// <returns></returns>
        private string ProcessRemainingKeysAndSerialize(Dictionary<string, Lockable<object>> config, Dictionary<string, object> json, Dictionary<string, object> newJson)
        {
            // Write all remaining keys from config, if they are not in the json object already
            foreach (var item in config)
            {
                var name = item.Key;
                var option = item.Value;

                // A config entry with a null value never adds or replaces anything. If that key
                // was dropped earlier, it stays removed.
                if (!newJson.ContainsKey(name) && option.Value != null)
                {
                    if (!json.ContainsKey(name))
                    {
                        // A key that is new to the JSON is written with the config value exactly
                        // as deserialized.
                        newJson[name] = option.Value;
                    }
                    else
                    {
                        try
                        {
                            // Parse the value to ensure the enterprise config file has the right type
                            // Numbers would be parsed as long (or as Int64), and docker fails
                            newJson[name] = json[name] == null ? option.Value : Convert.ChangeType(option.Value, json[name].GetType());
                        }
                        catch
                        {
                            // On a failed conversion the key stays out of newJson, so the user's
                            // value is lost as well, not just the enforced one.
                            _logger.Error($"Type mismatch, config type is {option.Value.GetType()} and json file is {json[name].GetType()}: key removed");
                        }
                    }
                }
            }

            return JsonConvert.SerializeObject(newJson);
        }
    }
}
