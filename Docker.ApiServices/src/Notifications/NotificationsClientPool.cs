/*
 * Fans desktop notifications out to UI processes that listen on named pipes. A pipe is registered
 * only after a test connection succeeds; from then on each send posts the payload as JSON to every
 * registered client in parallel, and any client whose post fails is removed and disposed.
 * BackgroundThreadNotificationsQueue sits in front of a sender: callers add to a blocking
 * collection and return, while one background thread sends each notification and waits for it
 * before taking the next.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Docker.Core;
using HttpOverStream.NamedPipe;

namespace Docker.ApiServices.Notifications
{
    /// <summary>
    /// Keeps one HTTP-over-pipe client per UI pipe that subscribed, and posts every notification
    /// to all of them. A client that fails is dropped.
    /// </summary>
    public class NotificationsClientPool : INotificationsClientPool, INotificationsSender, IBlockingNotificationsSender
    {
        private const string PipePrefix = @"\\.\pipe\";
        private static readonly TimeSpan ConnectionTimeout = TimeSpan.FromSeconds(2);

        private readonly ConcurrentDictionary<string, HttpClient> _clients = new ConcurrentDictionary<string, HttpClient>();
        private readonly ILogger _logger = new Logger(typeof(NotificationsClientPool));

        /// <summary>
        /// Throws when nothing listens on the pipe.
        /// </summary>
        public async Task RegisterClientPipe(string pipeName)
        {
            // A throwaway connection proves a server is listening; ConnectAsync throws after the
            // two-second timeout otherwise, so no client is added for a dead pipe.
            using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
            {
                await pipe.ConnectAsync((int)ConnectionTimeout.TotalMilliseconds).ConfigureAwait(false);
            }

            var client = new NamedPipeHttpClientBuilder(pipeName)
                .WithLogger(new LoggerAdapter(_logger))
                .WithNamedPipeConnectionTimeout(ConnectionTimeout)
                .Build();
            // Registering the same pipe name again replaces its client in the map.
            _clients.AddOrUpdate(pipeName, client, (name, old) => client);
            _logger.Info($"Notifications client registered on pipe {pipeName}");
        }

        public void UnregisterClientPipe(string pipeName)
        {
            var name = pipeName.StartsWith(PipePrefix) ? pipeName.Substring(PipePrefix.Length) : pipeName;
            if (_clients.TryRemove(name, out var client))
            {
                client.Dispose();
            }
        }

        public Task SendNotification(DesktopNotificationModel notification) => SendAsync(notification.Address, notification.Payload);

        public Task SendNotification(DesktopNotification notification) => SendAsync(notification.Address, notification.Payload);

        private Task SendAsync(string address, object payload)
        {
            // Iterates over a snapshot, so clients removed by a failing post do not disturb the
            // loop; with no clients the task completes at once.
            return Task.WhenAll(_clients.ToArray().Select(async client =>
            {
                try
                {
                    using (var response = await client.Value.PostAsJsonAsync(address, payload).ConfigureAwait(false))
                    {
                        // A non-success status counts as a failure and drops the client, like a
                        // broken connection; no failure reaches the caller.
                        response.EnsureSuccessStatusCode();
                    }
                }
                catch (Exception e)
                {
                    _logger.Warning($"Dropping notifications client {client.Key}: {e.Message}");
                    UnregisterClientPipe(client.Key);
                }
            }));
        }
    }

    /// <summary>
    /// Callers do not wait: a background thread sends the notifications in order.
    /// </summary>
    public class BackgroundThreadNotificationsQueue : INotificationsQueue
    {
        private readonly BlockingCollection<DesktopNotification> _queue = new BlockingCollection<DesktopNotification>();
        private readonly IBlockingNotificationsSender _sender;
        private readonly ILogger _logger = new Logger(typeof(BackgroundThreadNotificationsQueue));

        public BackgroundThreadNotificationsQueue(IBlockingNotificationsSender sender)
        {
            _sender = sender;
            // IsBackground lets the process exit while this thread still waits for notifications.
            new System.Threading.Thread(Run) { IsBackground = true, Name = "notifications" }.Start();
        }

        public void TriggerNotification(DesktopNotification notification)
        {
            _queue.Add(notification);
        }

        private void Run()
        {
            foreach (var notification in _queue.GetConsumingEnumerable())
            {
                try
                {
                    // Wait blocks until this send ends, which keeps notifications in the order
                    // they were added; a failure is logged and the loop goes on.
                    _sender.SendNotification(notification).Wait();
                }
                catch (Exception e)
                {
                    _logger.Error($"Failed to send notification {notification.Address}: {e.Message}");
                }
            }
        }
    }
}
