/*
 * Mirrors the settings tree with every leaf wrapped in a lockable setting, so each value travels
 * with its lock state. Resource sizes add allowed ranges, and the daemon section carries raw JSON
 * plus a list of lock names instead of per-field wrappers. Property names follow the plain
 * settings resources, except where noted.
 */
namespace Docker.ApiServices.Services.Resources
{
    public class LockSettingsResource
    {
        public LockCliSettingsResource Cli { get; set; }
        public LockDesktopSettingsResource Desktop { get; set; }
        public LockVmSettingsResource Vm { get; set; }
        public LockWslIntegrationResource WslIntegration { get; set; }
    }
    
    public class LockCliSettingsResource
    {
        public LockSetting<bool> Experimental { get; set; }
        public LockSetting<bool> UseCloudCli { get; set; }
    }

    public class LockDesktopSettingsResource
    {
        public LockSetting<bool> AnalyticsEnabled { get; set; }
        public LockSetting<bool> AutoStart { get; set; }
        public LockSetting<bool> BackupData { get; set; }
        public LockSetting<bool> CheckForUpdates { get; set; }
        public LockSetting<bool> ExportInsecureDaemon { get; set; }
        public LockSetting<bool> UseCredentialHelper { get; set; }
        public LockSetting<bool> WslEngineEnabled { get; set; }
    }

    public class LockVmSettingsResource
    {
        public LockDaemonSettingsResource Daemon { get; set; }
        /// <summary>
        /// The whole file-sharing list is one lockable value, so locking applies to the list as a
        /// whole rather than to single paths.
        /// </summary>
        public LockSetting<LockFileSharingSettingsResource[]> FileSharing { get; set; }
        public LockKubernetesSettingsResource Kubernetes { get; set; }
        public LockNetworkSettingsResource Network { get; set; }
        public LockProxySettingsResource Proxy { get; set; }
        public LockResourcesSettingsResource Resources { get; set; }
    }

    public class LockDaemonSettingsResource
    {
        /// <summary>
        /// Daemon settings stay a single JSON string here, with Locks listing strings beside it
        /// rather than wrapping each field.
        /// </summary>
        public string Json { get; set; }
        public string[] Locks { get; set; }
    }
    
    public class LockFileSharingSettingsResource
    {
        public string Path { get; set; }
        public bool Cached { get; set; }
    }

    public class LockKubernetesSettingsResource
    {
        public LockSetting<bool> Enabled { get; set; }
        public LockSetting<bool> ShowSystemContainers { get; set; }
        public LockSetting<bool> StackOrchestrator { get; set; }
    }

    public class LockNetworkSettingsResource
    {
        public LockSetting<bool> AutomaticDNS { get; set; }
        public LockSetting<string> Dns { get; set; }
        /// <summary>
        /// Named SocksPort here, while the plain network resource calls it SocksProxy, so the two
        /// types don't line up by name.
        /// </summary>
        public LockSetting<int> SocksPort { get; set; }
        public LockSetting<string> VpnkitCIDR { get; set; }
    }

    public class LockProxySettingsResource
    {
        public LockSetting<string> Mode { get; set; }
        public LockSetting<string> Http { get; set; }
        public LockSetting<string> Https { get; set; }
        public LockSetting<string> Exclude { get; set; }
    }

    /// <summary>
    /// Adds the used amount beside the lockable size; both are long, unlike the int ranges for
    /// memory and swap.
    /// </summary>
    public class LockDiskSizeSettingsResource : LockSetting<long>
    {
        [Newtonsoft.Json.JsonProperty("used")]
        public long Used { get; set; }
    }

    public class LockResourcesSettingsResource
    {
        /// <summary>
        /// Cpus has no JSON name attribute, unlike the memory, swap and disk entries below, which
        /// pin their serialized names.
        /// </summary>
        public LockRangeSetting<int> Cpus { get; set; }
        [Newtonsoft.Json.JsonProperty("memoryMiB")]
        public LockRangeSetting<int> MemoryMiB { get; set; }
        [Newtonsoft.Json.JsonProperty("swapMiB")]
        public LockRangeSetting<int> SwapMiB { get; set; }
        [Newtonsoft.Json.JsonProperty("diskSizeMiB")]
        public LockDiskSizeSettingsResource DiskSizeMiB { get; set; }
        public LockSetting<string> DataFolder { get; set; }
    }

    public class LockWslIntegrationResource
    {
        /// <summary>
        /// Compare on this setting would see any new array as changed; the WSL validator compares
        /// sorted contents instead.
        /// </summary>
        public LockSetting<string[]> Distros { get; set; }
        public LockSetting<bool> EnableIntegrationWithDefaultWslDistro { get; set; }
    }
}
