using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Docker.ApiServices.EngineStatus;
using Docker.ApiServices.Notifications;
using Docker.ApiServices.Services;
using Docker.Core;
using HttpOverStream;
using HttpOverStream.NamedPipe;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Docker.ApiServices.Tests
{
    public class NotificationsTests
    {
        [Fact]
        public async Task A_new_engine_state_is_pushed_to_every_subscribed_client()
        {
            var container = new TestModule().Container();
            var pipe = "apiservices-tests-" + Guid.NewGuid().ToString("N");
            var received = new BlockingCollection<(string Line, string Body)>();
            using (var stop = new CancellationTokenSource())
            {
                var listening = new NamedPipeListener(pipe).StartAsync(async stream =>
                {
                    var reader = new HttpMessageReader(stream);
                    var line = await reader.ReadLineAsync();
                    if (line == null)
                    {
                        return;
                    }
                    var headers = await reader.ReadHeadersAsync();
                    received.Add((line, Encoding.UTF8.GetString(await reader.ReadBodyAsync(headers, false))));
                    await HttpMessageWriter.WriteAsync(stream, "HTTP/1.1 200 OK",
                        new[] { new KeyValuePair<string, IEnumerable<string>>("Content-Length", new[] { "0" }) }, null, CancellationToken.None);
                }, stop.Token);

                await container.Get<INotificationsClientPool>().RegisterClientPipe(pipe);
                container.Get<IEngineStateHandler>().State = EngineState.Started;

                Assert.True(received.TryTake(out var request, TimeSpan.FromSeconds(10)));
                Assert.Equal("POST /engine/state HTTP/1.1", request.Line);
                Assert.Equal("running", (string)JObject.Parse(request.Body)["State"]);
                stop.Cancel();
            }

            await Assert.ThrowsAnyAsync<Exception>(() => container.Get<INotificationsClientPool>().RegisterClientPipe(pipe + "-absent"));
        }

        [Fact]
        public void The_engine_state_is_mapped_for_the_clients_and_only_final_states_from_the_vm_are_relayed()
        {
            var container = new TestModule().Container();
            var handler = container.Get<IEngineStateHandler>();
            var relayed = new List<ContainerEngineStatus>();
            container.Get<Mediator<DaemonStatusReceivedFromLinux>>().Register(s => relayed.Add(s.Status));
            var docker = container.Get<IDockerService>();

            foreach (var state in new[] { EngineState.Starting, EngineState.Stopping, EngineState.Updating, EngineState.Stopped, EngineState.Error, EngineState.Started })
            {
                handler.State = state;
            }
            new SettingsLoader().SaveChanges(s => s.UseWindowsContainers = true);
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
