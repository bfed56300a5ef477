/*
 * Bridges engine state between the state machine and status reports. Reads map the handler's
 * current state together with the Windows containers setting, and writes turn a reported state
 * string into an event raised on the shared mediator.
 */
using Docker.ApiServices.EngineStatus;
using Docker.ApiServices.StateMachines;
using Docker.Core;

namespace Docker.ApiServices.Services
{
    public class DockerService : IDockerService
    {
        private readonly IEngineStateHandler _handler;
        private readonly ISettingsLoader _settingsLoader;
        private readonly Mediator<DaemonStatusReceivedFromLinux> _mediator;

        public DockerService(IEngineStateHandler handler, ISettingsLoader settingsLoader, Mediator<DaemonStatusReceivedFromLinux> mediator)
        {
            _handler = handler;
            _settingsLoader = settingsLoader;
            _mediator = mediator;
        }
        
        public EngineStateNotification GetState()
        {
            return EngineStateNotification.Map(_handler.State, _settingsLoader.Get().UseWindowsContainers);
        }
        
        public void SetState(EngineStateNotification notification)
        {
            // Strings with no reportable status raise nothing, so a report of "starting", for
            // example, is dropped without any event.
            ContainerEngineStatus? status = ParseReportableStatus(notification.State);
            if (status != null)
            {
                _mediator.Raise(new DaemonStatusReceivedFromLinux(status.Value));
            }            
        }
        
        /// <summary>
        /// Only the exact, case-sensitive strings "failed to start" and "running" map to a status;
        /// any other value, null included, yields null.
        /// </summary>
        private ContainerEngineStatus? ParseReportableStatus(string state)
        {
            switch (state)
            {
                case "failed to start":
                    return ContainerEngineStatus.Failed;
                case "running":
                    return ContainerEngineStatus.Running;
            }

            return null;
        }
    }
}
