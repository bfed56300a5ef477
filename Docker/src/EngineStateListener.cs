/*
 * Turns engine state machine transitions into effects visible to the user and the API. Post
 * receives each state from a state machine and queues OnEngineStateChange on the WPF dispatcher,
 * or on the thread pool when no dispatcher exists. That method sets the engine state exposed by
 * the API handler and updates systray notifications, and on a failed start routes the exception to
 * the matching replier or prompt. On reaching the running state it also records analytics and, in
 * the background, writes the daemon configuration in effect to a last-start file.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Docker.ApiServices;
using Docker.ApiServices.Analytics;
using Docker.ApiServices.Crash;
using Docker.ApiServices.DaemonOpts;
using Docker.ApiServices.EngineStatus;
using Docker.ApiServices.Notifications;
using Docker.ApiServices.StateMachines;
using Docker.ApiServices.WSL2;
using Docker.Core;
using Docker.Core.Backend;
using Docker.Core.SettingsNew;
using Docker.Engines;
using EngineState = Docker.ApiServices.EngineStatus.EngineState;
using IEngineState = Docker.ApiServices.StateMachines.IEngineState;

namespace Docker
{
    public class EngineStateListener : IEngineStateChangeSink
    {
        private readonly ILogger _logger = new Logger(typeof(EngineStateListener));

        private readonly IEngineStateHandler _apiHandler;
        private readonly ISystrayNotifications _systrayNotifications;
        private readonly IAnalytics _analytics;
        private readonly IBackendExceptionReplier _backendExceptionReplier;
        private readonly IBackendInstallFeatureExceptionReplier _backendInstallFeatureExceptionReplier;
        private readonly IWslChecksExceptionReplier _wslChecksExceptionReplier;
        private readonly IEnterpriseConfigurationFileLoader _enterpriseConfigurationFileLoader;
        private readonly IDaemonOptionsLoader _daemonOptionsLoader;
        private readonly IDailyHeartbeat _dailyHeartbeat;
        private readonly CrashAnalyticsSender _crashAnalyticsSender;

        public EngineStateListener(
            IEngineStateHandler apiHandler,
            ISystrayNotifications systrayNotifications,
            IAnalytics analytics,
            IBackendExceptionReplier backendExceptionReplier,
            IBackendInstallFeatureExceptionReplier backendInstallFeatureExceptionReplier,
            IWslChecksExceptionReplier wslChecksExceptionReplier,
            IEnterpriseConfigurationFileLoader enterpriseConfigurationFileLoader,
            IDaemonOptionsLoader daemonOptionsLoader,
            IDailyHeartbeat dailyHeartbeat,
            CrashAnalyticsSender crashAnalyticsSender
        )
        {
            _apiHandler = apiHandler;
            _systrayNotifications = systrayNotifications;
            _analytics = analytics;
            _backendExceptionReplier = backendExceptionReplier;
            _backendInstallFeatureExceptionReplier = backendInstallFeatureExceptionReplier;
            _wslChecksExceptionReplier = wslChecksExceptionReplier;
            _enterpriseConfigurationFileLoader = enterpriseConfigurationFileLoader;
            _daemonOptionsLoader = daemonOptionsLoader;
            _dailyHeartbeat = dailyHeartbeat;
            _crashAnalyticsSender = crashAnalyticsSender;
        }

        /// <summary>
        /// Each listed state type sets one EngineState value on the API handler and then issues its
        /// notifications; a state type not listed in the switch is only logged at debug level.
        /// </summary>
        private void OnEngineStateChange(IEngineStateMachine stateMachine, IEngineState state)
        {
            _logger.Debug($"received state {state} from {stateMachine.Type}");
            try
            {
                switch (state)
                {
                    case StoppedState _:
                        _apiHandler.State = EngineState.Stopped;
                        _systrayNotifications.Notify("Docker has stopped", $"{GetBackendName(stateMachine.Type)} has stopped", NotificationLevel.Info, false, true);
                        break;

                    case FailedToStartState failedToStartState:
                        _apiHandler.State = EngineState.Error;

                        // An HttpBadResponseException with an inner exception is replaced by that
                        // inner exception, so a backend exception carried inside an HTTP error,
                        // for example a BackendQuitException, still reaches its own case below.
                        // Without an inner exception the HTTP exception itself falls to the
                        // default case.
                        var exceptionToNotify = failedToStartState.Exception;

                        if (exceptionToNotify is HttpBadResponseException httpBadResponse && httpBadResponse.InnerException != null)
                        {
                            exceptionToNotify = httpBadResponse.InnerException;
                        }

                        switch (exceptionToNotify)
                        {
                            case BackendWarnException warn:
                                _backendExceptionReplier.Warn(warn.Message);
                                break;

                            // Crash analytics are sent before the replier is asked to quit with
                            // the exception message.
                            case BackendQuitException quit:
                                _crashAnalyticsSender.SendAutomaticErrorAnalytics(quit);
                                _backendExceptionReplier.QuitWithMessage(quit.Message);
                                break;

                            case BackendInstallFeatureException backendInstallFeatureException:
                                _backendInstallFeatureExceptionReplier.AskToUser(backendInstallFeatureException);
                                break;

                            case BackendConflictingPolicyException conflictingPolicy:
                                _backendExceptionReplier.Warn($"Current operation failed because Windows policy \"{conflictingPolicy.Policy}\" is enabled. Please disable it and retry the operation");
                                _systrayNotifications.SetErrorStatus("Docker failed to start");
                                break;

                            case WslWindowsVersionTooLowException wslWindowsVersionTooLow:
                                _wslChecksExceptionReplier.AskToUser(wslWindowsVersionTooLow);
                                break;

                            case WslNotInstalledException wslNotInstalled:
                                _wslChecksExceptionReplier.AskToUser(wslNotInstalled);
                                break;

                            // Unlike the other WSL check failures, a missing kernel update also
                            // sets the systray error status before showing the install prompt.
                            case WslKernelUpdateNotInstalledException _:
                                _systrayNotifications.SetErrorStatus("Docker failed to start");
                                _wslChecksExceptionReplier.ShowKernelUpdateInstallPrompt();
                                break;

                            // A cancelled start raises no notification or prompt;
                            // TaskCanceledException derives from OperationCanceledException, so it
                            // is matched here as well.
                            case OperationCanceledException _:
                                break;

                            // Any exception not matched above is shown through the generic systray
                            // error notification.
                            default:
                                _systrayNotifications.NotifyError(exceptionToNotify);
                                break;
                        }

                        break;

                    case RunningState _:
                        _apiHandler.State = EngineState.Started;
                        _analytics.Track(AnalyticEvents.Running);
                        _systrayNotifications.Notify("Docker Desktop is running", "Open Powershell and start hacking with docker or compose", isWaiting: false);
                        _dailyHeartbeat.EngineStarted();
                        // Runs on a thread-pool task, so the handler returns without waiting for
                        // the options load and file write, and exceptions thrown inside it are not
                        // caught by the surrounding try block.
                        Task.Run(() =>
                        {
                            // Only WindowsContainers maps to the Windows daemon; HyperV and WSL2
                            // both use the Linux daemon options and the Linux last-start file.
                            var mode = stateMachine.Type == EngineType.WindowsContainers
                                ? ContainerEngineMode.Windows
                                : ContainerEngineMode.Linux;
                            var options = _daemonOptionsLoader.Get(mode);
                            _analytics.Track(AnalyticEvents.CurrentDaemonSettingsAttributes, new DaemonOptionsValidator(mode, _enterpriseConfigurationFileLoader).TrackingProperties(options.Json));
                            // The options JSON is written in full to the last-start file for that
                            // mode, replacing whatever the file held before.
                            File.WriteAllText(mode == ContainerEngineMode.Windows ? Paths.LastStartWindowsDaemonConfigFile : Paths.LastStartLinuxDaemonConfigFile, options.Json);
                        });
                        break;

                    // An unstable state is reported to the API as Error, with a systray status
                    // saying Docker Desktop failed to stop.
                    case UnstableState unstableState:
                        _apiHandler.State = EngineState.Error;
                        _systrayNotifications.SetErrorStatus("Docker Desktop failed to stop");
                        break;

                    // The daily heartbeat is told about starting here and hears EngineStarted
                    // separately once the running state arrives.
                    case StartTransition _:
                        _apiHandler.State = EngineState.Starting;
                        _systrayNotifications.Notify("Docker is starting", $"{GetBackendName(stateMachine.Type)} is starting...", NotificationLevel.Info, true);
                        _dailyHeartbeat.EngineStarting();
                        break;

                    case StopTransition _:
                        _apiHandler.State = EngineState.Stopping;
                        _systrayNotifications.Notify("Docker Desktop is stopping...", $"{GetBackendName(stateMachine.Type)} is stopping", NotificationLevel.Info, true);
                        break;

                    // Destroy reuses the Stopping API state; the description stays empty for any
                    // engine type other than the three listed.
                    case DestroyTransition _:
                        _apiHandler.State = EngineState.Stopping;

                        var description = string.Empty;
                        switch (stateMachine.Type)
                        {
                            case EngineType.HyperV:
                                description = "Hyper-V backend is destroying Docker Desktop VM";
                                break;
                            case EngineType.WSL2:
                                description = "WSL 2 backend is unregistering Docker Desktop distro";
                                break;
                            case EngineType.WindowsContainers:
                                description = "Windows Containers backend is unregistering Windows Daemon service";
                                break;
                        }

                        _systrayNotifications.Notify("Docker Desktop is destroying...", description, NotificationLevel.Info, true);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Logs the message and stack trace, then rethrows the original exception with
                // throw; so the failure still propagates to whatever ran the handler.
                _logger.Error("Failed to handle message: " + ex.Message + " " + ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Display name used in the stopped, starting and stopping notifications; an unlisted
        /// engine type yields "generic backend".
        /// </summary>
        private string GetBackendName(EngineType type)
        {
            switch (type)
            {
                case EngineType.WindowsContainers:
                    return "Windows Containers backend";
                case EngineType.HyperV:
                    return "Linux Containers Hyper-V backend";
                case EngineType.WSL2:
                    return "Linux Containers WSL 2 backend";
                default:
                    return "generic backend";
            }
        }

        /// <summary>
        /// Entry point for state machines. When a WPF application with a dispatcher exists, the
        /// handler is queued asynchronously on it, so API state and notification updates run on the
        /// UI thread in the order posted. Otherwise it runs on a thread-pool task, where ordering
        /// between posts is not guaranteed. Either way Post returns without waiting.
        /// </summary>
        public void Post(IEngineStateMachine stateMachine, IEngineState state)
        {
            if (Application.Current?.Dispatcher == null)
            {
                Task.Run(() => OnEngineStateChange(stateMachine, state));
                return;
            }

            Application.Current.Dispatcher.InvokeAsync(() => OnEngineStateChange(stateMachine, state));
        }
    }
}
