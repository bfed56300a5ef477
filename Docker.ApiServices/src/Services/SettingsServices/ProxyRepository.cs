/*
 * Reads and writes the HTTP proxy settings. A single enterprise Proxy lock flag covers all four
 * fields, so they are locked or unlocked together. The stored boolean mode is shown as "manual" or
 * "system". Set maps the mode back, and any mode string other than exactly "manual" stores system
 * mode.
 */
using Docker.ApiServices.Services.Resources;
using Docker.Core;

namespace Docker.ApiServices.Services.SettingsServices
{
    public class ProxyRepository: IProxyRepository
    {
        private readonly IProxyValidator _validator;
        private readonly ISettingsLoader _settingsLoader;
        private readonly IEnterpriseConfigurationFileLoader _enterpriseConfigurationFileLoader;
        
        public ProxyRepository(IProxyValidator validator, ISettingsLoader settingsLoader, IEnterpriseConfigurationFileLoader enterpriseConfigurationFileLoader)
        {
            _validator = validator;
            _enterpriseConfigurationFileLoader = enterpriseConfigurationFileLoader;
            _settingsLoader = settingsLoader;
        }

        public ValidationResult Validate(ProxySettingsResource settings)
        {
            return _validator.Validate(Get(), settings);
        }

        public LockProxySettingsResource Get()
        {
            // A missing enterprise file or Proxy section gives false, which means unlocked.
            var isLocked = _enterpriseConfigurationFileLoader.Get()?.Proxy?.IsLocked == true;
            var settings = _settingsLoader.Get();
            
            return new LockProxySettingsResource
            {
                Mode = new LockSetting<string>(settings.ProxyHttpMode ? "manual" : "system", isLocked),
                Http = new LockSetting<string>(settings.OverrideProxyHttp, isLocked),
                Https = new LockSetting<string>(settings.OverrideProxyHttps, isLocked),
                Exclude = new LockSetting<string>(settings.OverrideProxyExclude, isLocked)
            };
        }

        public void Set(ProxySettingsResource settings)
        {
            _settingsLoader.SaveChanges(x =>
            {
                // The match is exact and case-sensitive, so "Manual" or a null mode stores false,
                // which Get shows as "system".
                x.ProxyHttpMode = settings.Mode == "manual";
                x.OverrideProxyHttp = settings.Http;
                x.OverrideProxyHttps = settings.Https;
                x.OverrideProxyExclude = settings.Exclude;
            });
        }
    }
}
