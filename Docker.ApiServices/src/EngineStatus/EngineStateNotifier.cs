using System.Collections.Concurrent;
using Docker.Core;
using Docker.Core.Di;

namespace Docker.ApiServices.EngineStatus
{
    /// <summary>
    /// The order Stopped, Starting, Running, FailedToStart, Updating fixes the numeric values 0 to
    /// 4. Started and Error are the names the engine listener uses for Running and FailedToStart.
    /// </summary>
    public enum EngineState
    {
        Stopped,
        Starting,
        Running,
        FailedToStart,
        Updating,
        Stopping,
        Started = Running,
        Error = FailedToStart,
    }

    [ImplementedBy(typeof(EngineStateNotifier))]
    public interface IEngineStateNotifier
    {
        void SendEngineStateNotification(EngineState value);
    }

    [ImplementedBy(typeof(EngineStateNotificationRecorder))]
    public interface IEngineStateNotificationRecorder
    {
        /// <summary>
        /// Returns at most the five most recent timestamped engine state notifications.
        /// </summary>
        TimestampedEngineStateNotification[] GetLast5Events();
    }

    [ImplementedBy(typeof(EngineStateHandler))]
    public interface IEngineStateHandler
    {
        /// <summary>
        /// Settable, so the handler holds the current engine state shared across callers.
        /// </summary>
        EngineState State { get; set; }
    }
}
