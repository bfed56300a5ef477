/*
 * Checks how engine states pass through the services. States set on the engine state handler reach
 * the notification recorder. States reported through IDockerService set the current state, and
 * final ones also go out as a DaemonStatusReceivedFromLinux message. The Register callback
 * collects those messages so the test can see which reports were relayed.
 */
using System.Collections.Generic;
using System.Linq;
using Docker.ApiServices.EngineStatus;
using Docker.ApiServices.Services;
using Docker.Core;
using Xunit;

namespace Docker.ApiServices.Tests
{
    public class NotificationsTests
    {
        [Fact]
        public void The_engine_state_is_mapped_for_the_clients_and_only_final_states_from_the_vm_are_relayed()
        {
            var container = new TestModule().Container();
            var handler = container.Get<IEngineStateHandler>();
            var relayed = new List<ContainerEngineStatus>();
            container.Get<Mediator<DaemonStatusReceivedFromLinux>>().Register(s => relayed.Add(s.Status));
            var docker = container.Get<IDockerService>();

            // Six states go in and the recorder's last five come out below: Starting drops out,
            // Error appears as "failed to start" and Started as "running".
            foreach (var state in new[] { EngineState.Starting, EngineState.Stopping, EngineState.Updating, EngineState.Stopped, EngineState.Error, EngineState.Started })
            {
                handler.State = state;
            }
            // Saved before the reports, so the current state's mode reads windows.
            new SettingsLoader().SaveChanges(s => s.UseWindowsContainers = true);
            // Starting is not final, so only the next two reports are relayed: "failed to start"
            // as Failed and "running" as Started.
            docker.SetState(new EngineStateNotification { State = "starting" });
            docker.SetState(new EngineStateNotification { State = "failed to start" });
            docker.SetState(new EngineStateNotification { State = "running" });

            var current = docker.GetState();
            Assert.Equal(("running", "windows"), (current.State, current.Mode));
            Assert.Equal(new[] { "stopping", "updating", "stopped", "failed to start", "running" },
                container.Get<IEngineStateNotificationRecorder>().GetLast5Events().Select(e => e.State));
            Assert.Equal(new List<ContainerEngineStatus> { ContainerEngineStatus.Failed, ContainerEngineStatus.Started }, relayed);
        }
    }
}
