using Docker.ApiServices.Notifications;
using Docker.Core;
using Docker.Core.Cli;

namespace Docker.ApiServices.Kubernetes
{
    /// <summary>
    /// The cluster as the application sees it: enabled in the settings, and the last status the
    /// VM reported. Switching it on or off starts or stops the cluster.
    /// </summary>
    public class KubernetesState : IKubernetesState
    {
        private readonly ISettingsLoader _settingsLoader;
        private readonly ICliOptionsLoader _cliOptionsLoader;
        private readonly IKubernetesDriverClient _driverClient;
        private KubernetesStatus _status = KubernetesStatus.Stopped;

        public KubernetesState(ISettingsLoader settingsLoader, ICliOptionsLoader cliOptionsLoader, IKubernetesDriverClient driverClient)
        {
            _settingsLoader = settingsLoader;
            _cliOptionsLoader = cliOptionsLoader;
            _driverClient = driverClient;
        }

        public event StatusDelegate OnStatusChange;
        public event ActivationDelegate OnActivationChange;

        /// <summary>
        /// Does nothing when the setting already has that value.
        /// </summary>
        public void ChangeState(bool enable)
        {
            if (_settingsLoader.Get().KubernetesEnabled == enable)
            {
                return;
            }
            _settingsLoader.SaveChanges(s => s.KubernetesEnabled = enable);
            if (enable)
            {
                _driverClient.StartKubernetes();
            }
            else
            {
                _driverClient.StopKubernetes();
            }
            OnActivationChange?.Invoke(enable);
        }

        public void ResetKubernetes()
        {
            _driverClient.ResetKubernetes();
        }

        public bool IsFeatureEnabled()
        {
            return _settingsLoader.Get().KubernetesEnabled;
        }

        public KubernetesStatus GetCurrentStoredState()
        {
            return _status;
        }

        /// <summary>
        /// The first time the cluster runs, the initial install counts as performed.
        /// </summary>
        public void StoreCurrentState(KubernetesStatus status)
        {
            _status = status;
            if (status == KubernetesStatus.Running && !_settingsLoader.Get().KubernetesInitialInstallPerformed)
            {
                _settingsLoader.SaveChanges(s => s.KubernetesInitialInstallPerformed = true);
            }
            OnStatusChange?.Invoke(status);
        }

        public void UpdateDockerConfigOrchestrator(string orchestrator)
        {
            var options = _cliOptionsLoader.GetAsDictionary();
            options["stackOrchestrator"] = orchestrator;
            _cliOptionsLoader.Save(options);
        }
    }

    /// <summary>
    /// Passes every status or activation change on to the application (the mediator) and to the
    /// UI clients.
    /// </summary>
    public class KubernetesStateNotifier
    {
        public const string Address = "/kubernetes/state";

        private readonly IKubernetesState _state;
        private readonly Mediator<KubernetesStateNotification> _mediator;
        private readonly INotificationsQueue _queue;

        public KubernetesStateNotifier(IKubernetesState state, Mediator<KubernetesStateNotification> mediator, INotificationsQueue queue)
        {
            _state = state;
            _mediator = mediator;
            _queue = queue;
            state.OnStatusChange += status => Send();
            state.OnActivationChange += enabled => Send();
        }

        private void Send()
        {
            var notification = new KubernetesStateNotification { State = _state.GetCurrentStoredState().Code, Enabled = _state.IsFeatureEnabled() };
            _mediator.Raise(notification);
            _queue.TriggerNotification(new DesktopNotification(Address, notification));
        }
    }
}
