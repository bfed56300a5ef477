/*
 * Forwards desktop actions to the engines, the Kubernetes state and the feedback window, adding no
 * logic beyond the order of steps in a reset.
 */
using System.Threading.Tasks;
using Docker.ApiServices.Kubernetes;
using Docker.ApiServices.StateMachines;
using Docker.Core;

namespace Docker.ApiServices.Services
{
    public class DesktopService : IDesktopService
    {
        private readonly IEngines _engines;
        private readonly IKubernetesState _kubernetesState;
        private readonly IFeedbackWindowOpener _feedbackWindow;

        public DesktopService(IEngines engines, IKubernetesState kubernetesState, IFeedbackWindowOpener feedbackWindow)
        {
            _engines = engines;
            _kubernetesState = kubernetesState;
            _feedbackWindow = feedbackWindow;
        }
        
        /// <summary>
        /// Kubernetes is switched off first, then the engines are reset to their defaults, and the
        /// returned task completes only after that reset finishes.
        /// </summary>
        public async Task ResetAsync()
        {
            _kubernetesState.ChangeState(false);
            await _engines.ResetToDefaultAsync();
        }

        public async Task SwitchDaemonAsync(ContainerEngineMode? mode)
        {
            await _engines.SwitchDaemonAsync(mode);
        }
        
        public void OpenFeedbackDialog()
        {
            _feedbackWindow.Open();
        }
        
        /// <summary>
        /// Each flag selects whose data the engines remove, and their task is handed back
        /// unawaited.
        /// </summary>
        public Task CleanupAsync(bool hyperV, bool wSL2, bool windowsContainers)
        {
            return _engines.RemoveDataAsync(hyperV, wSL2, windowsContainers);
        }
    }
}
