using System.IO;
using Docker.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Docker.ApiServices.DaemonOpts
{
    /// <summary>
    /// Reads and writes the daemon configuration file of each engine mode: the Linux VM's, or the
    /// Windows daemon's. Values locked by the enterprise configuration always win. A missing file
    /// reads as the defaults. Default and Unknown read the Linux file.
    /// </summary>
    public class DaemonOptionsLoader : IDaemonOptionsLoader
    {
        private const string LinuxDefaults = "{\"registry-mirrors\":[],\"insecure-registries\":[],\"debug\":false,\"experimental\":false,\"features\":{\"buildkit\":true}}";
        private const string WindowsDefaults = "{\"registry-mirrors\":[],\"insecure-registries\":[],\"debug\":false,\"experimental\":false}";

        private readonly IEnterpriseConfigurationFileLoader _enterpriseConfigurationFileLoader;

        public DaemonOptionsLoader(IEnterpriseConfigurationFileLoader enterpriseConfigurationFileLoader)
        {
            _enterpriseConfigurationFileLoader = enterpriseConfigurationFileLoader;
        }

        public DaemonOptions Get(ContainerEngineMode mode)
        {
            mode = Normalize(mode);
            var path = PathOf(mode);
            var options = File.Exists(path)
                ? new DaemonOptions(File.ReadAllText(path))
                : new DaemonOptions(mode == ContainerEngineMode.Windows ? WindowsDefaults : LinuxDefaults);
            _enterpriseConfigurationFileLoader.Get()?.VerifyDaemonOptions(mode, options);
            return options;
        }

        public string GetAsJson(ContainerEngineMode mode)
        {
            return Get(mode).Json;
        }

        /// <summary>
        /// Throws when the options are not a JSON object.
        /// </summary>
        public void Save(ContainerEngineMode mode, DaemonOptions options)
        {
            mode = Normalize(mode);
            var json = JObject.Parse(options.Json).ToString(Formatting.Indented);
            var saved = new DaemonOptions(json);
            _enterpriseConfigurationFileLoader.Get()?.VerifyDaemonOptions(mode, saved);
            File.WriteAllText(Paths.EnsureParentDirectoryIsCreated(PathOf(mode)), saved.Json);
        }

        private static ContainerEngineMode Normalize(ContainerEngineMode mode)
        {
            return mode == ContainerEngineMode.Windows ? ContainerEngineMode.Windows : ContainerEngineMode.Linux;
        }

        private static string PathOf(ContainerEngineMode mode)
        {
            return mode == ContainerEngineMode.Windows ? Paths.WindowsDaemonConfigFile : Paths.LinuxDaemonConfigFile;
        }
    }
}
