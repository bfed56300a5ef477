using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Docker.Core
{
    /// <summary>
    /// The user's settings, stored as JSON in <see cref="Paths.SettingsJson"/>. A new instance holds the
    /// defaults. SettingsVersion is required, so a file of the legacy format fails to load and goes
    /// through the legacy migration.
    /// </summary>
    public class Settings
    {
        public const int LatestVersion = 6;

        private static readonly string[] SensitiveFields =
        {
            nameof(OverrideProxyHttp), nameof(OverrideProxyHttps), nameof(OverrideProxyExclude), nameof(DataFolder),
            nameof(V1DiskPath), nameof(ActiveOrganizationName), nameof(FilesharingDirectories),
            nameof(SynchronizedDirectories), nameof(SharedDrives), nameof(IntegratedWslDistros)
        };

        [JsonRequired]
        public int SettingsVersion { get; set; } = LatestVersion;

        public bool AnalyticsEnabled { get; set; } = true;
        public bool AutoStart { get; set; } = true;
        public bool CheckForUpdates { get; set; } = true;
        public bool UseNightlyBuildUpdates { get; set; }
        public long UpdateAvailableTime { get; set; }
        public bool DisplayRestartDialog { get; set; } = true;
        public bool DisplaySwitchWinLinContainers { get; set; } = true;
        public bool Displayed15063Deprecation { get; set; }
        public bool DisplayedTutorial { get; set; }
        public bool SkipUpdateToWSLPrompt { get; set; }
        public bool SkipWSLMountPerfWarning { get; set; }
        public string ExecutableDate { get; set; }

        public int Cpus { get; set; } = 2;
        public int MemoryMiB { get; set; } = 2048;
        public int SwapMiB { get; set; } = 1024;
        public long DiskSizeMiB { get; set; } = 65536;
        public string DataFolder { get; set; } = Paths.DefaultVmDataFolder;
        public string V1DiskPath { get; set; }

        public bool UseWindowsContainers { get; set; }
        public bool WslEngineEnabled { get; set; }
        public bool EnableIntegrationWithDefaultWslDistro { get; set; } = true;
        public string[] IntegratedWslDistros { get; set; } = new string[0];
        public string VersionPack { get; set; }
        public bool UseCloudCli { get; set; }
        public int LifecycleTimeoutSeconds { get; set; } = 600;

        public bool ExposeDockerAPIOnTCP2375 { get; set; }
        public bool UseDnsForwarder { get; set; } = true;
        public string DNS { get; set; } = "8.8.8.8";
        public string VpnkitCIDR { get; set; } = "192.168.65.0/24";
        public string HyperVCIDR { get; set; } = "10.0.75.0/28";
        public string V1NetworkCIDR { get; set; }
        public int SocksProxyPort { get; set; }
        public bool ProxyHttpMode { get; set; }
        public string OverrideProxyHttp { get; set; }
        public string OverrideProxyHttps { get; set; }
        public string OverrideProxyExclude { get; set; }

        public List<string> FilesharingDirectories { get; set; } = new List<string>();
        public List<string> SynchronizedDirectories { get; set; } = new List<string>();
        public Dictionary<string, bool> SharedDrives { get; set; } = new Dictionary<string, bool>();

        public bool KubernetesEnabled { get; set; }
        public bool KubernetesInitialInstallPerformed { get; set; }
        public bool ShowKubernetesSystemContainers { get; set; }
        public bool SwarmFederationExplicitlyLoggedOut { get; set; }
        public string ActiveOrganizationName { get; set; }

        public bool ExtensionsEnabled { get; set; } = true;
        public bool OnlyMarketplaceExtensions { get; set; }
        public bool ShowExtensionsSystemContainers { get; set; }

        public void Save(string path)
        {
            File.WriteAllText(Paths.EnsureParentDirectoryIsCreated(path), JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        /// <summary>
        /// The fields whose values differ, with their new values.
        /// </summary>
        public static IDictionary<string, object> Diff(Settings before, Settings after)
        {
            var oldValues = JObject.FromObject(before);
            var newValues = JObject.FromObject(after);
            return newValues.Properties()
                .Where(p => !JToken.DeepEquals(p.Value, oldValues[p.Name]))
                .ToDictionary(p => p.Name, p => p.Value.ToObject<object>());
        }

        /// <summary>
        /// A copy without the fields that name the user's paths, proxies or organization.
        /// </summary>
        public static IDictionary<string, object> RemoveSensitiveData(IDictionary<string, object> values)
        {
            return values.Where(v => !SensitiveFields.Contains(v.Key)).ToDictionary(v => v.Key, v => v.Value);
        }
    }
}
