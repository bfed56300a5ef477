/*
 * Exposes the DNS network settings as current values paired with lock flags, and applies edits by
 * restarting the engines with the changed settings. Get reads values from the user settings and
 * locks from the enterprise configuration file, two independent sources combined into one
 * NetworkSettings. UpdateAsync writes both DNS fields through the engines' apply-and-restart path
 * rather than saving settings directly.
 */
using System.Threading.Tasks;
using Docker.ApiServices.StateMachines;
using Docker.Core;

namespace Docker.ApiServices.Services
{
    /// <summary>
    /// Each value in Values has a matching flag in Locks telling whether it may be changed.
    /// </summary>
    public class NetworkSettings
    {
        public NetworkSettingsValues Values { get; set; }
        public NetworkSettingsLocks Locks { get; set; }
    }

    public class NetworkSettingsValues
    {
        public bool AutomaticDNS { get; set; }
        public string DNS { get; set; }
    }

    public class NetworkSettingsLocks
    {
        public bool AutomaticDNSLocked { get; set; }
        public bool DNSLocked { get; set; }
    }
    
    public class NetworkService : INetworkService
    {
        private readonly IpHelper _ipHelper;
        private readonly ISettingsLoader _settingsLoader;
        private readonly IEnterpriseConfigurationFileLoader _enterpriseConfigurationFileLoader;
        private readonly IEngines _engines;

        public NetworkService(IpHelper ipHelper, ISettingsLoader settingsLoader, IEnterpriseConfigurationFileLoader enterpriseConfigurationFileLoader, IEngines engines)
        {
            _ipHelper = ipHelper;
            _settingsLoader = settingsLoader;
            _enterpriseConfigurationFileLoader = enterpriseConfigurationFileLoader;
            _engines = engines;
        }

        public NetworkSettings Get()
        {
            return new NetworkSettings
            {
                Values = GetValues(),
                Locks = GetLocks()
            };
        }

        private NetworkSettingsLocks GetLocks()
        {
            // A missing configuration file, or a missing section or entry in it, leaves the
            // matching lock false; only an explicit IsLocked of true locks the field.
            EnterpriseConfigurationFile conf = _enterpriseConfigurationFileLoader.Get();
            return new NetworkSettingsLocks
            {
                AutomaticDNSLocked = conf?.LinuxVM?.UseDnsForwarder?.IsLocked == true,
                DNSLocked = conf?.LinuxVM?.DNS?.IsLocked == true
            };
        }

        private NetworkSettingsValues GetValues()
        {
            var settings = _settingsLoader.Get();
            return new NetworkSettingsValues()
            {
                AutomaticDNS = settings.UseDnsForwarder,
                DNS = settings.DNS
            };
        }
        
        /// <summary>
        /// Both fields are copied in, so a caller must send the full pair; a null DNS overwrites
        /// the stored one.
        /// </summary>
        public async Task UpdateAsync(NetworkSettingsValues settingsValues)
        {
            await _engines.ApplyAndRestartAsync(settings =>
            {
                settings.UseDnsForwarder = settingsValues.AutomaticDNS;
                settings.DNS = settingsValues.DNS;
            });
        }
    }
}
