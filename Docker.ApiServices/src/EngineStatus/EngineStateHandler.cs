/*
 * Keeps the current engine state and pushes each change to the UI clients through the
 * notifications queue. Setting State stores the value and then calls the notifier. The notifier
 * maps the value to a state code and to the container mode read from the settings at that moment,
 * records it in a five-entry history, and queues it at the /engine/state address. The recorder
 * locks its queue on every record and read.
 */
using System;
using System.Collections.Generic;
using Docker.ApiServices.Notifications;
using Docker.Core;

namespace Docker.ApiServices.EngineStatus
{
    /// <summary>
    /// Holds the engine state; each new value is sent to the UI clients.
    /// </summary>
    public class EngineStateHandler : IEngineStateHandler
    {
        private readonly IEngineStateNotifier _notifier;
        /// <summary>
        /// Starts as Stopped, and that initial value is never sent; only assignments notify.
        /// </summary>
        private EngineState _state = EngineState.Stopped;

        public EngineStateHandler(IEngineStateNotifier notifier)
        {
            _notifier = notifier;
        }

        public EngineState State
        {
            get => _state;
            set
            {
                // Every assignment notifies, even when the value is unchanged.
                _state = value;
                _notifier.SendEngineStateNotification(value);
            }
        }
    }

    public class EngineStateNotifier : IEngineStateNotifier
    {
        public const string Address = "/engine/state";

        private readonly INotificationsQueue _queue;
        private readonly ISettingsLoader _settingsLoader;
        private readonly EngineStateNotificationRecorder _recorder;

        public EngineStateNotifier(INotificationsQueue queue, ISettingsLoader settingsLoader, EngineStateNotificationRecorder recorder)
        {
            _queue = queue;
            _settingsLoader = settingsLoader;
            _recorder = recorder;
        }

        public void SendEngineStateNotification(EngineState value)
        {
            // The mode comes from the settings when the notification is built, not from the engine
            // state.
            var notification = EngineStateNotification.Map(value, _settingsLoader.Get().UseWindowsContainers);
            _recorder.Record(notification);
            _queue.TriggerNotification(new DesktopNotification(Address, notification));
        }
    }

    /// <summary>
    /// Keeps the last five notifications, oldest first.
    /// </summary>
    public class EngineStateNotificationRecorder : IEngineStateNotificationRecorder
    {
        private readonly Queue<TimestampedEngineStateNotification> _events = new Queue<TimestampedEngineStateNotification>();

        public void Record(EngineStateNotification notification)
        {
            lock (_events)
            {
                _events.Enqueue(new TimestampedEngineStateNotification { State = notification.State, Mode = notification.Mode, Timestamp = DateTime.UtcNow });
                // Trims from the front until at most five entries remain; with one enqueue per
                // call this drops at most one.
                while (_events.Count > 5)
                {
                    _events.Dequeue();
                }
            }
        }

        public TimestampedEngineStateNotification[] GetLast5Events()
        {
            lock (_events)
            {
                // Returns a copy taken under the lock, so callers can enumerate it while new
                // records arrive.
                return _events.ToArray();
            }
        }
    }
}
