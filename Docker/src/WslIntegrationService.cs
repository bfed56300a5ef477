/*
 * Keeps one WslIntegrationAgent per WSL distro that should be integrated, in a name-keyed
 * dictionary that is locked on every access. The desired set is the saved distro list, narrowed to
 * distros kept by WithWsl2PlusOnly and WithoutDockerDesktopDistros, plus the default distro when
 * that setting is on. SyncAgentsAsync kills agents that are no longer wanted and creates the
 * missing ones. StartWithoutResync subscribes to notifications that trigger resyncs, restarts or
 * kubeconfig merges, and it starts existing agents. Stop cancels those subscriptions and kills
 * every agent.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Docker.ApiServices.Kubernetes;
using Docker.ApiServices.Services.SettingsServices;
using Docker.ApiServices.UserPrompts;
using Docker.ApiServices.WSL2;
using Docker.Core;
using Docker.Core.Cli;

namespace Docker
{
    public class WslIntegrationService : IWslIntegrationService
    {
        private readonly ICmd _cmd;

        private readonly ISettingsLoader _settingsLoader;

        private readonly IDynamicPaths _dynamicPaths;

        private readonly IWslDistroInfoProvider _wslDistroInfoProvider;

        private readonly Mediator<WslIntegrationSettingsChanged> _distroResourcesMediator;

        private readonly Mediator<KubernetesStateNotification> _kubernetesStateMediator;

        private readonly Mediator<DefaultWSLDistroChanged> _defaultDistroMediator;

        private readonly Mediator<CliSettingsChanged> _cliSettingsMediator;

        private readonly IWSLIntegrationPrompt _wslIntegrationPrompt;
        private readonly ICliOptionsLoader _cliOptionsLoader;

        /// <summary>
        /// Keyed by distro name; the dictionary also serves as the lock for every agent access.
        /// </summary>
        private readonly Dictionary<string, WslIntegrationAgent> _agents = new Dictionary<string, WslIntegrationAgent>();

        private CancellationTokenSource _cts = new CancellationTokenSource();
        public WslIntegrationService(ICmd cmd, ISettingsLoader settingsLoader, IDynamicPaths dynamicPaths, IWslDistroInfoProvider wslDistroInfoProvider, Mediator<WslIntegrationSettingsChanged> distroResourcesMediator, Mediator<KubernetesStateNotification> kubernetesStateMediator, Mediator<DefaultWSLDistroChanged> defaultDistroMediator, Mediator<CliSettingsChanged> cliSettingsMediator, IWSLIntegrationPrompt wslIntegrationPrompt, ICliOptionsLoader cliOptionsLoader)
        {
            // The first source is cancelled at once, so ResyncAsync and starting syncs do nothing
            // until StartWithoutResync installs a fresh one.
            _cts.Cancel();
            _cmd = cmd;
            _settingsLoader = settingsLoader;
            _dynamicPaths = dynamicPaths;
            _wslDistroInfoProvider = wslDistroInfoProvider;
            _distroResourcesMediator = distroResourcesMediator;
            _kubernetesStateMediator = kubernetesStateMediator;
            _defaultDistroMediator = defaultDistroMediator;
            _cliSettingsMediator = cliSettingsMediator;
            _wslIntegrationPrompt = wslIntegrationPrompt;
            _cliOptionsLoader = cliOptionsLoader;
        }

        private async Task ResyncAsync()
        {
            // Notifications that arrive before the first start or after Stop are ignored here.
            if (_cts.Token.IsCancellationRequested)
            {
                return;
            }

            await SyncAgentsAsync(true);
        }

        private async Task SyncAgentsAsync(bool start)
        {
            // The token is captured before the await, so this sync keeps checking the source that
            // was current when it began even if _cts is replaced meanwhile.
            CancellationToken token = _cts.Token;
            // The distros are fetched before the lock is taken, because C# does not allow await
            // inside a lock body.
            HashSet<string> desiredDistros = await GetDesiredDistrosAsync();

            lock (_agents)
            {
                // Checked again under the lock because Stop may have cancelled while distros were
                // being fetched. A non-starting sync ignores cancellation.
                if (start && token.IsCancellationRequested)
                {
                    return;
                }

                bool k8sRunning = KubernetesStatus.ByCode(_kubernetesStateMediator.LastValue?.State) == KubernetesStatus.Running;
                var distrosToRemove = new List<string>();

                foreach (KeyValuePair<string, WslIntegrationAgent> pair in _agents)
                {
                    if (!desiredDistros.Contains(pair.Key))
                    {
                        distrosToRemove.Add(pair.Key);
                    }
                }

                // Keys are collected first because a Dictionary cannot be modified while it is
                // being enumerated.
                foreach (var key in distrosToRemove)
                {
                    _agents[key].Kill();
                    _agents.Remove(key);
                }

                // Start agents for new distros
                foreach (string distro in desiredDistros)
                {
                    if (!_agents.ContainsKey(distro))
                    {
                        var agent = new WslIntegrationAgent(_cmd, distro, _settingsLoader, _dynamicPaths, _wslDistroInfoProvider, _wslIntegrationPrompt, _cliOptionsLoader);
                        _agents[distro] = agent;
                        // With start false, as in RestoreMountsAsync, agents are only registered;
                        // StartWithoutResync runs them later.
                        if (start)
                        {
                            if (k8sRunning)
                            {
                                agent.MergeKubeconfig();
                            }

                            // RunAsync is not awaited, so its loop continues in the background
                            // after the lock is released.
                            agent.RunAsync();
                        }
                    }
                }
            }
        }

        private async Task<HashSet<string>> GetDesiredDistrosAsync()
        {
            Settings settings = _settingsLoader.Get();
            IEnumerable<WslDistro> wsl2DistrosAll = await _wslDistroInfoProvider.GetAllWslDistrosAsync().ConfigureAwait(false);
            var wsl2Distros = wsl2DistrosAll.WithWsl2PlusOnly().WithoutDockerDesktopDistros().ToList();

            // Filter out distros that no longer exist
            IEnumerable<string> filteredDistros = (settings.IntegratedWslDistros ?? new string[0]).Where(name => wsl2Distros.Any(distro => distro.Name == name));
            var desiredDistros = new HashSet<string>(filteredDistros);

            if (settings.EnableIntegrationWithDefaultWslDistro)
            {
                WslDistro? defaultDistro = wsl2Distros.Default();
                if (defaultDistro.HasValue)
                {
                    desiredDistros.Add(defaultDistro.Value.Name);
                }
            }

            return desiredDistros;
        }


        public async Task RestoreMountsAsync()
        {
            // Builds the agents without starting them, then restores each one's bind mounts. The
            // unstarted agents stay in _agents for a later start.
            await SyncAgentsAsync(false).ConfigureAwait(false);
            lock (_agents)
            {
                foreach (KeyValuePair<string, WslIntegrationAgent> pair in _agents)
                {
                    pair.Value.RestoreBindMounts();
                }
            }
        }


        public void StartWithoutResync()
        {
            // The fresh source lets Stop cancel these registrations and any pending resyncs
            // together.
            _cts = new CancellationTokenSource();
            _kubernetesStateMediator.Register(OnKubeStateChanged, _cts.Token);
            _defaultDistroMediator.Register(OnDefaultDistroChanged, _cts.Token);
            _distroResourcesMediator.Register(OnSelectedDistrosChanged, _cts.Token);
            _cliSettingsMediator.Register(OnCliSettingsChanged, _cts.Token);
            lock (_agents)
            {
                // Existing agents are started, and their kubeconfig is merged only when Kubernetes
                // is currently reported as Running.
                bool k8sRunning = KubernetesStatus.ByCode(_kubernetesStateMediator.LastValue?.State) == KubernetesStatus.Running;
                foreach (KeyValuePair<string, WslIntegrationAgent> pair in _agents)
                {
                    pair.Value.RunAsync();
                    if (k8sRunning)
                    {
                        pair.Value.MergeKubeconfig();
                    }
                }
            }
        }

        private void OnCliSettingsChanged(CliSettingsChanged obj)
        {
            TriggerAgentRestart();
        }

        private void OnSelectedDistrosChanged(WslIntegrationSettingsChanged obj)
        {
            // Not awaited, so the resync runs on its own and its result is not observed.
            ResyncAsync();
        }

        private void OnDefaultDistroChanged(DefaultWSLDistroChanged obj)
        {
            ResyncAsync();
        }

        private void OnKubeStateChanged(KubernetesStateNotification state)
        {
            // Reads the mediator's last value instead of the state argument.
            if (KubernetesStatus.ByCode(_kubernetesStateMediator.LastValue?.State) == KubernetesStatus.Running)
            {
                lock (_agents)
                {
                    foreach (KeyValuePair<string, WslIntegrationAgent> pair in _agents)
                    {
                        pair.Value.MergeKubeconfig();
                    }
                }
            }
        }


        public void Stop()
        {
            // Cancelling first makes a resync that is already in progress return without
            // recreating the agents cleared below.
            _cts.Cancel();

            lock (_agents)
            {
                foreach (KeyValuePair<string, WslIntegrationAgent> pair in _agents)
                {
                    pair.Value.Kill();
                }
                _agents.Clear();
            }
        }

        public void TriggerAgentRestart()
        {
            lock (_agents)
            {
                foreach (KeyValuePair<string, WslIntegrationAgent> pair in _agents)
                {
                    pair.Value.TriggerRestart();
                }
            }
        }
    }
}
