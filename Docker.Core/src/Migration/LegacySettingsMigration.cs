/*
 * Turns a legacy settings JSON file into the version 1 Settings format in place. LegacySettings
 * mirrors the old file's fields. LegacySettingsMigration deserializes the file and rewrites any
 * old daemon option strings with explicit debug and experimental flags. It then maps the remaining
 * fields onto a new Settings object and saves it over the same path. Finally it pushes the
 * auto-start choice to the settings registry so that the registry matches the saved AutoStart
 * value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Docker.Core.Migration
{
    /// <summary>
    /// Shape of the legacy settings file as read by Newtonsoft.Json. Field names match the JSON
    /// keys except where JsonProperty renames them.
    /// </summary>
    [Serializable]
    public class LegacySettings
    {
        /// <summary>
        /// JsonRequired makes deserialization throw when VmCpus is absent or null in the file, so a
        /// file without it fails the whole migration.
        /// </summary>
        [JsonRequired]
        public int VmCpus;
        public int VmMemory;
        public int VmSwap;
        public string SubnetAddress;
        public int SubnetMaskSize;
        public bool UseDnsForwarder;
        public string NameServer;

        public bool IsTracking;
        public bool ExposeTcp;
        public Dictionary<string, bool> SharedDrives;

        /// <summary>
        /// The four daemon option values are read from their old JSON names into Legacy-prefixed
        /// fields. Each holds a JSON object serialized as a string, which
        /// ConvertToExplicitDaemonFlags parses.
        /// </summary>
        [JsonProperty("DaemonOptionsV2")]
        public string LegacyDaemonOptionsV2;
        [JsonProperty("DaemonOptions")]
        public string LegacyDaemonOptions;
        public string LinuxDaemonOptionsCreationDate;
        [JsonProperty("WindowsDaemonOptionsV2")]
        public string LegacyWindowsDaemonOptionsV2;
        [JsonProperty("WindowsDaemonOptions")]
        public string LegacyWindowsDaemonOptions;
        public string WindowsDaemonOptionsCreationDate;
        public string SysCtlConf;

        public string ExecutableDate;
        public bool AutoUpdateEnabled;
        public bool StartAtLogin;

        public string ProxyExclude;
        public string ProxyHttp;
        public string ProxyHttps;
        public bool UseHttpProxy;

        public bool UseWindowsContainers;

        public string MobyVhdPathOverride;
        /// <summary>
        /// Copied unchanged into DiskSizeMiB below; DiskSizeSettingsMigration divides that value by
        /// 1024 * 1024.
        /// </summary>
        public long MobyVhdDiskSize;

        public bool SwarmFederationExplicitlyLoggedOut;
        public string ActiveOrganizationName;

        public bool KubernetesEnabled;
        public bool ShowKubernetesSystemContainers;
        public bool KubernetesInitialInstallPerformed;

        public bool DisplayedLCOWInfoMessage2;
        public bool DisplayedAUFSWarning;
        public string LatestBannerKey;

        public bool DisplayRestartDialog;
        public bool DisplaySwitchWinLinContainers;

        public bool Debug;
    }

    public class LegacySettingsMigration : ISettingsMigration
    {
        private readonly ISettingsRegistry _settingsRegistry;

        public LegacySettingsMigration(ISettingsRegistry settingsRegistry)
        {
            _settingsRegistry = settingsRegistry;
        }
        
        public int ToVersion() => 0;

        public Task MigrateAsync(string path)
        {
            LegacySettings settings;

            // The file is read and closed inside this block, before Save writes to the same path.
            using (var file = File.OpenText(path))
            {
                var serializer = new JsonSerializer();
                settings = (LegacySettings) serializer.Deserialize(file, typeof(LegacySettings));

                // A non-null old-style option string replaces the V2 string with a converted copy,
                // and the old field is cleared. A null one leaves both fields untouched.
                if (settings.LegacyDaemonOptions != null)
                {
                    settings.LegacyDaemonOptionsV2 = ConvertToExplicitDaemonFlags(settings.LegacyDaemonOptions);
                    settings.LegacyDaemonOptions = null;
                }
                if (settings.LegacyWindowsDaemonOptions != null)
                {
                    settings.LegacyWindowsDaemonOptionsV2 = ConvertToExplicitDaemonFlags(settings.LegacyWindowsDaemonOptions);
                    settings.LegacyWindowsDaemonOptions = null;
                }
            }

            var v1Settings = new Settings
            {
                SettingsVersion = 1,
                AutoStart = settings.StartAtLogin,
                CheckForUpdates = settings.AutoUpdateEnabled,
                AnalyticsEnabled = settings.IsTracking,
                DisplayRestartDialog = settings.DisplayRestartDialog,
                DisplaySwitchWinLinContainers = settings.DisplaySwitchWinLinContainers,
                MemoryMiB = settings.VmMemory,
                SwapMiB = settings.VmSwap,
                Cpus = settings.VmCpus,
                V1DiskPath = settings.MobyVhdPathOverride,
                DiskSizeMiB = settings.MobyVhdDiskSize,
                V1NetworkCIDR = $"{settings.SubnetAddress}/{settings.SubnetMaskSize}",
                ProxyHttpMode = settings.UseHttpProxy,
                OverrideProxyHttp = settings.ProxyHttp,
                OverrideProxyHttps = settings.ProxyHttps,
                OverrideProxyExclude = settings.ProxyExclude,
                UseDnsForwarder = settings.UseDnsForwarder,
                DNS = settings.NameServer,
                KubernetesEnabled = settings.KubernetesEnabled,
                ShowKubernetesSystemContainers = settings.ShowKubernetesSystemContainers,
                KubernetesInitialInstallPerformed = settings.KubernetesInitialInstallPerformed,
                SharedDrives = settings.SharedDrives,
                ExecutableDate = settings.ExecutableDate,
                UseWindowsContainers = settings.UseWindowsContainers,
                SwarmFederationExplicitlyLoggedOut = settings.SwarmFederationExplicitlyLoggedOut,
                ActiveOrganizationName = settings.ActiveOrganizationName,
                ExposeDockerAPIOnTCP2375 = settings.ExposeTcp
            };

            // Overwrites the legacy file at the same path with the new format before the registry
            // is updated.
            v1Settings.Save(path);

            _settingsRegistry.SetAutoStart(v1Settings.AutoStart);
            
            return Task.CompletedTask;
        }

        /// <summary>
        /// Parses a daemon options JSON object string and adds "debug": true and "experimental":
        /// true only where the key is absent. Existing values, including false, are kept, so
        /// {"debug":false} becomes an object with debug false and experimental true.
        /// </summary>
        private string ConvertToExplicitDaemonFlags(string oldOptions)
        {
            var jsonObject = JsonConvert.DeserializeObject<JObject>(oldOptions);
            if (!jsonObject.TryGetValue("debug", out _))
            {
                jsonObject.Add("debug", JToken.FromObject(true));
            }
            if (!jsonObject.TryGetValue("experimental", out _))
            {
                jsonObject.Add("experimental", JToken.FromObject(true));
            }
            // JObject.ToString() returns indented JSON, so the result is multi-line text.
            return jsonObject.ToString();
        }
    }
}
