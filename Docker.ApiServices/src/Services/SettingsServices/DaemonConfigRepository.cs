/*
 * Reads, validates and saves daemon configuration JSON for whichever container engine mode the
 * mediator last published. Each call reads LastValue at that moment, so the mode is not fixed at
 * construction, and a mode change between a read and a save targets a different config. Validation
 * loads the stored JSON first and hands both texts to the validator.
 */
using System.Threading.Tasks;
using Docker.ApiServices.Analytics;
using Docker.ApiServices.DaemonConfig;
using Docker.Core;

namespace Docker.ApiServices.Services.SettingsServices
{
    public class DaemonConfigRepository : IDaemonConfigRepository
    {
        private readonly IDaemonConfigValidator _validator;
        private readonly Mediator<ContainerEngineMode> _containerEngineModeMediator;
        private readonly IAnalytics _analytics;
        private readonly IDaemonConfigLoader _daemonConfigLoader;

        public DaemonConfigRepository(
            IDaemonConfigValidator validator,
            Mediator<ContainerEngineMode> containerEngineModeMediator,
            IAnalytics analytics,
            IDaemonConfigLoader daemonConfigLoader
        )
        {
            _validator = validator;
            _containerEngineModeMediator = containerEngineModeMediator;
            _analytics = analytics;
            _daemonConfigLoader = daemonConfigLoader;
        }

        public async Task<ValidationResult> Validate(string settings)
        {
            // Current settings come from a fresh GetAsync, so the comparison is against what the
            // loader returns now rather than a cached copy.
            return _validator.Validate(await GetAsync(), settings, _containerEngineModeMediator.LastValue);
        }

        public async Task<string> GetAsync()
        {
            return await _daemonConfigLoader.GetAsync(_containerEngineModeMediator.LastValue);
        }

        public async Task SetAsync(string settings)
        {
            // The analytics call is not awaited, so saving does not wait for tracking to finish.
            _analytics.TrackAsync(AnalyticEvents.ActionSettingsChanged).Forget();
            await _daemonConfigLoader.SaveAsync(_containerEngineModeMediator.LastValue, settings);
        }
    }
}
