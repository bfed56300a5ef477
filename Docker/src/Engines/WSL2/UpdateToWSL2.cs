/*
 * Decides whether to offer the user a switch to the WSL 2 engine, and returns the engine that
 * should be used from then on. The prompt appears only when the user has not chosen to skip it,
 * the WSL engine is not already enabled, Windows containers are off, the OS can run WSL 2, and the
 * edition is not Enterprise. Each prompt and each answer is recorded through analytics. If the
 * user accepts, the current engine is stopped and destroyed before the setting is saved, and the
 * WSL engine is returned.
 */
using System;
using System.Threading.Tasks;
using Docker.ApiServices.Analytics;
using Docker.Core;
using Docker.Engines.WSL2;
using Docker.WPF;
using Docker.ApiServices.StateMachines;

namespace Docker.Engines.WSL2
{
    public class UpdateToWSL2
    {
        private readonly IWindowsOsInfo _osInfo;
        private readonly ISettingsLoader _settingsLoader;
        private readonly IUpdateToWSL2Prompt _updateToWSL2Prompt;
        private readonly IAnalytics _analytics;
        private readonly IEdition _edition;
        private readonly ILogger _logger = new Logger(typeof(UpdateToWSL2));

        public UpdateToWSL2(IWindowsOsInfo osInfo, ISettingsLoader settingsLoader, IUpdateToWSL2Prompt updateToWSL2Prompt, IAnalytics analytics, IEdition edition)
        {
            _osInfo = osInfo;
            _settingsLoader = settingsLoader;
            _updateToWSL2Prompt = updateToWSL2Prompt;
            _analytics = analytics;
            _edition = edition;
        }

        public async Task<IEngineStateMachine> PromptForUpdateIfNeededAsync(IEngineStateMachine currentEngine, IEngineStateMachine wslEngine)
        {
            var settings = _settingsLoader.Get();
            if (ShouldShowPrompt(settings))
            {
                _analytics.Track(AnalyticEvents.PromptUpdateToWSL2);
                _logger.Debug("Asking user for WSL2 update");
                var answer = await _updateToWSL2Prompt.AskForUpdateAsync();
                _logger.Debug($"User answer is: EnableWSL2 = {answer.EnableWSL2}. SkipPrompt = {answer.SkipPrompt}");

                // Saving SkipUpdateToWSLPrompt makes ShouldShowPrompt return false on every later
                // call, whether the user accepted or declined.
                if (answer.SkipPrompt)
                {
                    _settingsLoader.SaveChanges(s => s.SkipUpdateToWSLPrompt = true);
                    _analytics.Track(answer.EnableWSL2 ? AnalyticEvents.UpdateToWSL2YesSkip : AnalyticEvents.UpdateToWSL2NoSkip);
                }
                else
                {
                    _analytics.Track(AnalyticEvents.UpdateToWSL2NewPrompt);
                }

                // The order matters: awaiting CurrentState lets any transition already in progress
                // finish before StopAsync runs. DestroyAsync keeps the data. The setting is saved
                // only once teardown succeeds, so an exception here leaves WslEngineEnabled false.
                if (answer.EnableWSL2)
                {
                    _logger.Info("Waiting current engine transition, and stop it");
                    await currentEngine.CurrentState;
                    await currentEngine.StopAsync();
                    await currentEngine.DestroyAsync(keepData: true);
                    _settingsLoader.SaveChanges(s => s.WslEngineEnabled = true);
                    return wslEngine;
                }
            }

            // A declined prompt, or no prompt at all, leaves the current engine in use.
            return currentEngine;
        }

        private bool ShouldShowPrompt(Settings settings)
        {
            return !settings.SkipUpdateToWSLPrompt &&
                   !settings.WslEngineEnabled &&
                   !settings.UseWindowsContainers &&
                   _osInfo.CanRunWSL2 &&
                   !_edition.IsEnterprise();
        }
    }
}
