/*
 * Gathers every settings group from its repository into one lock-aware snapshot, and applies a new
 * set of settings as a single request. SetAsync announces an Updating engine state, then
 * SetInternalAsync validates all nine groups against their current values before writing anything,
 * writes only the groups that changed, and restarts the engines when daemon, proxy, resources or
 * network settings changed. Once a restart has been requested the closing state notification is
 * skipped; otherwise the handler's current state is sent, even when validation throws. The
 * exception types carry locked entries or failed group names back to the caller, and
 * SystemFileSize is the JSON shape that SystemService fills with disk usage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Docker.ApiServices.EngineStatus;
using Docker.ApiServices.Services.Resources;
using Docker.ApiServices.Services.SettingsServices;
using Docker.ApiServices.StateMachines;
using Docker.Core;
using Newtonsoft.Json;

namespace Docker.ApiServices.Services
{
    public class SettingsService : ISettingsService
    {
        private readonly INetworksSettingsRepository _networksSettingsRepository;
        private readonly IDesktopSettingsRepository _desktopSettingsRepository;
        private readonly IDaemonSettingsRepository _daemonSettingsRepository;
        private readonly ICliSettingsRepository _cliSettingsRepository;
        private readonly IFileSharingRepository _fileSharingRespository;
        private readonly IKubernetesSettingsRepository _kubernetesSettingsRepository;
        private readonly IProxyRepository _proxyRepository;
        private readonly IResourcesRepository _resourcesRepository;
        private readonly IWslIntegrationSettingsRepository _wslIntegrationSettingsRepository;
        private readonly ISettingsLoader _settingsLoader;
        private readonly IEngineStateNotifier _engineStateNotifier;
        private readonly IEngineStateHandler _engineStateHandler;
        private readonly IEngines _engines;

        public SettingsService(INetworksSettingsRepository networksSettingsRepository,
            IDesktopSettingsRepository desktopSettingsRepository,
            IDaemonSettingsRepository daemonSettingsRepository,
            ICliSettingsRepository cliSettingsRepository,
            IFileSharingRepository fileSharingRespository,
            IKubernetesSettingsRepository kubernetesSettingsRepository,
            IProxyRepository proxyRepository,
            IResourcesRepository resourcesRepository,
            IWslIntegrationSettingsRepository wslIntegrationSettingsRepository,
            ISettingsLoader settingsLoader,
            IEngineStateNotifier engineStateNotifier,
            IEngineStateHandler engineStateHandler,
            IEngines engines)
        {
            _networksSettingsRepository = networksSettingsRepository;
            _desktopSettingsRepository = desktopSettingsRepository;
            _daemonSettingsRepository = daemonSettingsRepository;
            _cliSettingsRepository = cliSettingsRepository;
            _fileSharingRespository = fileSharingRespository;
            _kubernetesSettingsRepository = kubernetesSettingsRepository;
            _proxyRepository = proxyRepository;
            _resourcesRepository = resourcesRepository;
            _wslIntegrationSettingsRepository = wslIntegrationSettingsRepository;
            _settingsLoader = settingsLoader;
            _engineStateNotifier = engineStateNotifier;
            _engineStateHandler = engineStateHandler;
            _engines = engines;
        }

        /// <summary>
        /// Builds the snapshot by calling each repository's Get, grouping daemon, file sharing,
        /// Kubernetes, network, proxy and resources under Vm to match the SettingsResource layout
        /// that SetInternalAsync reads from; nothing is cached, so every call asks every repository
        /// again.
        /// </summary>
        public LockSettingsResource Get()
        {
            return new LockSettingsResource
            {
                Cli = _cliSettingsRepository.Get(),
                Desktop = _desktopSettingsRepository.Get(),
                Vm = new LockVmSettingsResource
                {
                    Daemon = _daemonSettingsRepository.Get(),
                    FileSharing = _fileSharingRespository.Get(),
                    Kubernetes = _kubernetesSettingsRepository.Get(),
                    Network = _networksSettingsRepository.Get(),
                    Proxy = _proxyRepository.Get(),
                    Resources = _resourcesRepository.Get()
                },
                WslIntegration = _wslIntegrationSettingsRepository.Get()
            };
        }

        /// <summary>
        /// Apply new user settings to machine.
        /// Will throw exceptions if any of the settings (after the first)
        /// in line are incorrect - making calling code think
        /// subsequent settings were also not applied
        /// E.g. If proxy settings are incorrect, thread will exit -
        /// codes thinks resources and daemon etc. settings were then not written. 
        /// </summary>
        /// <param name="settings"></param>
        /// <returns>Throws SettingsLockedException | UnsupportedValueException</returns>
        public async Task<LockSettingsResource> SetAsync(SettingsResource settings)
        {
            // Sent before validation starts, so listeners see Updating for the whole call,
            // including calls that end in an exception.
            _engineStateNotifier.SendEngineStateNotification(EngineState.Updating);

            // Starts true so that the finally block still restores the state when SetInternalAsync
            // throws; only a normal return can turn it off.
            bool shouldSendStateNotification = true;
            try
            {
                var (result, stateNotificationResult) = await SetInternalAsync(settings);
                shouldSendStateNotification = stateNotificationResult;
                return result;
            }
            finally
            {
                // False only when SetInternalAsync requested an engine restart; in that case no
                // state is sent here.
                if (shouldSendStateNotification)
                {
                    _engineStateNotifier.SendEngineStateNotification(_engineStateHandler.State);
                }
            }
        }

        /// <summary>
        /// Returns the fresh snapshot plus whether SetAsync should send the closing state
        /// notification. Every group is validated before the first write, so a rejected request
        /// leaves all groups untouched; the writes then run one after another, and an exception
        /// from one leaves the groups written before it in place.
        /// </summary>
        private async Task<(LockSettingsResource, bool)> SetInternalAsync(SettingsResource settings)
        {
            bool shouldSendStateNotification = true;
            SettingsValidationResult validationResults =
                new SettingsValidationResult(
                    _cliSettingsRepository.Validate(settings.Cli),
                    _desktopSettingsRepository.Validate(settings.Desktop),
                    _daemonSettingsRepository.Validate(settings.Vm.Daemon),
                    _fileSharingRespository.Validate(settings.Vm.FileSharing),
                    _kubernetesSettingsRepository.Validate(settings.Vm.Kubernetes),
                    _proxyRepository.Validate(settings.Vm.Proxy),
                    _resourcesRepository.Validate(settings.Vm.Resources),
                    _networksSettingsRepository.Validate(settings.Vm.Network),
                    _wslIntegrationSettingsRepository.Validate(settings.WslIntegration));

            // The checks are ordered: locked changes win over failures, and failures win over the
            // no-change case. For example, if Daemon reports a locked key and Proxy fails
            // validation, only SettingsLockedException is thrown, built from GetLockedChanges of
            // all groups.
            if (validationResults.Any(x => x.LockedChanges?.Any() == true))
            {
                // Somebody changed a locked property (e.g. via registry) - report that back to front-end.
                throw new SettingsLockedException(validationResults.SelectMany(x => x.GetLockedChanges()).ToArray());
            }
            else if (validationResults.Any(x => !x.IsSuccess))
            {
                // Carries the Group names of the failing results, not per-field messages.
                throw new SettingsValidationException(validationResults.Where(x => !x.IsSuccess).Select(x => x.Group));
            }
            else if (!validationResults.Any(x => x.HasChanges))
            {
                // Nothing has changed
                return (Get(), shouldSendStateNotification);
            }

            // Only groups whose validator reported HasChanges are written; the others keep their
            // stored values even if the request repeats them.
            if (validationResults.Cli.HasChanges)
            {
                await _cliSettingsRepository.SetAsync(settings.Cli);
            }
            // Read after the CLI write but before file sharing, proxy, resources and network are
            // written; this is the value later passed to RestartAsync when proxy, resources or
            // network change.
            Core.Settings previousSettings = _settingsLoader.Get();
            if (validationResults.FileSharing.HasChanges)
            {
                _fileSharingRespository.Set(settings.Vm.FileSharing);
            }
            if (validationResults.Desktop.HasChanges)
            {
                await _desktopSettingsRepository.SetAsync(settings.Desktop).ConfigureAwait(false);
            }
            if (validationResults.Kubernetes.HasChanges)
            {
                await _kubernetesSettingsRepository.SetAsync(settings.Vm.Kubernetes).ConfigureAwait(false);
            }
            if (validationResults.Proxy.HasChanges)
            {
                _proxyRepository.Set(settings.Vm.Proxy);
            }
            if (validationResults.Resources.HasChanges)
            {
                _resourcesRepository.Set(settings.Vm.Resources);
            }
            if (validationResults.Networks.HasChanges)
            {
                _networksSettingsRepository.Set(settings.Vm.Network);
            }
            if (validationResults.WslIntegration.HasChanges)
            {
                _wslIntegrationSettingsRepository.Set(settings.WslIntegration);
            }
            if (validationResults.Daemon.HasChanges)
            {
                _daemonSettingsRepository.Set(settings.Vm.Daemon);
                // No rollback here as there is no way to tell the daemon
                // had started correctly, so restart will always
                // occur in background
                _engines.RestartAsync(null);
                // Once a restart has been requested, SetAsync leaves out the final engine state
                // notification.
                shouldSendStateNotification = false;
            }
            // Checked independently of the daemon branch, so a request that changes both daemon
            // options and, say, resources reaches RestartAsync twice: once with null and once with
            // previousSettings.
            if (validationResults.Proxy.HasChanges
                || validationResults.Resources.HasChanges
                || validationResults.Networks.HasChanges)
            {
                _engines.RestartAsync(previousSettings);
                shouldSendStateNotification = false;
            }

            // Re-reads every repository, so the caller gets the values as stored rather than the
            // request it sent.
            return (Get(), shouldSendStateNotification);
        }
    }

    /// <summary>
    /// Raised by SetInternalAsync when any group reports locked changes; it holds those entries so
    /// the caller can show which ones were refused.
    /// </summary>
    public class SettingsLockedException : Exception
    {
        public SettingsLockedException(IEnumerable<string> lockedChanges)
        {
            LockedChanges = lockedChanges;
        }

        public IEnumerable<string> LockedChanges { get; }

        public override string ToString()
        {
            // Puts a newline before each entry, so ["a", "b"] gives a string that starts with a
            // newline, then a, a newline and b; an empty list gives an empty string.
            return LockedChanges.Aggregate(string.Empty, (x, y) => $"{x}\n{y}") ?? "";
        }
    }

    /// <summary>
    /// Raised when no group reports a locked change but at least one validator reports failure.
    /// </summary>
    public class SettingsValidationException : Exception
    {
        public SettingsValidationException(IEnumerable<string> validationFailures)
        {
            ValidationFailures = validationFailures;
        }

        public IEnumerable<string> ValidationFailures { get; }

        public override string ToString()
        {
            // Joins entries the same way as SettingsLockedException: one leading newline per
            // entry, and an empty string when there are none.
            return ValidationFailures.Aggregate(string.Empty, (x, y) => $"{x}\n{y}") ?? "";
        }
    }

    /// <summary>
    /// Because of Required.Always, Newtonsoft.Json throws during deserialization if any of the
    /// three properties is missing.
    /// </summary>
    public class SystemFileSize
    {
        [JsonProperty("path", Required = Required.Always)]
        public string Path;

        [JsonProperty("usedMiB", Required = Required.Always)]
        public int UsedMiB;

        [JsonProperty("freeMiB", Required = Required.Always)]
        public int FreeMiB;
    }
}
