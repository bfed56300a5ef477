using System;

namespace Docker.ApiServices.EngineStatus
{
    /// <summary>
    /// The engine state as the UI and the VM exchange it: a state code such as "running" or
    /// "failed to start", and the container mode.
    /// </summary>
    public class EngineStateNotification
    {
        public string State { get; set; }
        public string Mode { get; set; }

        public static EngineStateNotification Map(EngineState state, bool useWindowsContainers)
        {
            return new EngineStateNotification
            {
                State = Code(state),
                Mode = useWindowsContainers ? "windows" : "linux",
            };
        }

        private static string Code(EngineState state)
        {
            switch (state)
            {
                case EngineState.Running:
                    return "running";
                case EngineState.FailedToStart:
                    return "failed to start";
                default:
                    return state.ToString().ToLowerInvariant();
            }
        }
    }

    public class TimestampedEngineStateNotification : EngineStateNotification
    {
        public DateTime Timestamp { get; set; }
    }
}
