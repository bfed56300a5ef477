/*
 * Plain, unlocked settings values, in the same tree shape as the lockable resources, as sent in
 * for validation or saving. Each section holds bare values with no lock flags or ranges. Names and
 * JSON attributes largely match the lockable versions, which lets the two be compared field by
 * field.
 */
namespace Docker.ApiServices.Services.Resources
{

    public class SettingsResource
    {
        public CliSettingsResource Cli { get; set; }
        public DesktopSettingsResource Desktop { get; set; }
        public VmSettingsResource Vm { get; set; }
        public WslIntegrationResource WslIntegration { get; set; }
    }
    
    public class CliSettingsResource
    {
        public bool Experimental { get; set; }
        public bool UseCloudCli { get; set; }
    }

    public class DesktopSettingsResource
    {
        public bool AnalyticsEnabled { get; set; }
        public bool AutoStart { get; set; }
        public bool BackupData { get; set; }
        public bool CheckForUpdates { get; set; }
        public bool ExportInsecureDaemon { get; set; }
        public bool UseCredentialHelper { get; set; }
        public bool WslEngineEnabled { get; set; }
    }

    public class VmSettingsResource
    {
        /// <summary>
        /// A single string where the lockable version splits daemon settings into Json and Locks.
        /// </summary>
        public string Daemon { get; set; }
        /// <summary>
        /// Each entry pairs a shared path with its cached flag.
        /// </summary>
        public FileSharingResource[] FileSharing { get; set; }
        public KubernetesSettingsResource Kubernetes { get; set; }
        public NetworkSettingsResource Network { get; set; }
        public ProxySettingsResource Proxy { get; set; }
        public ResourcesSettingsResource Resources { get; set; }
    }

    public class FileSharingResource
    {
        public string Path { get; set; }
        public bool Cached { get; set; }
    }

    public class KubernetesSettingsResource
    {
        public bool Enabled { get; set; }
        public bool ShowSystemContainers { get; set; }
        public bool StackOrchestrator { get; set; }
    }

    public class NetworkSettingsResource
    {
        public bool AutomaticDNS { get; set; }
        public string Dns { get; set; }
        /// <summary>
        /// Counterpart of SocksPort in the lockable network resource.
        /// </summary>
        public int SocksProxy { get; set; }
        public string VpnkitCIDR { get; set; }
    }

    public class ProxySettingsResource
    {
        public string Mode { get; set; }
        public string Http { get; set; }
        public string Https { get; set; }
        public string Exclude { get; set; }
    }

    public class ResourcesSettingsResource
    {
        public int Cpus { get; set; }
        /// <summary>
        /// The explicit names keep the MiB casing in JSON for these three sizes.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("memoryMiB")]
        public int MemoryMiB { get; set; }
        [Newtonsoft.Json.JsonProperty("swapMiB")]
        public int SwapMiB { get; set; }
        /// <summary>
        /// Disk size is long, while memory and swap are int.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("diskSizeMiB")]
        public long DiskSizeMiB { get; set; }
        public string DataFolder { get; set; }
    }

    public class WslIntegrationResource
    {
        /// <summary>
        /// Order is not significant: the repository sorts the list before saving, and the validator
        /// compares sorted copies.
        /// </summary>
        public string[] Distros { get; set; }
        public bool EnableIntegrationWithDefaultWslDistro { get; set; }
    }
}
