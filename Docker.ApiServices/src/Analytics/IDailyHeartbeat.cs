/*
 * Contract, implemented by DailyHeartbeat, for feeding usage, CLI usage, timings and engine start
 * events, plus two calls that trigger sends.
 */
using Docker.Core.Di;

namespace Docker.ApiServices.Analytics
{
    [ImplementedBy(typeof(DailyHeartbeat))]
    public interface IDailyHeartbeat
    {
        void UpdateUsage(Usage usage);
        void UpdateCliUsage(Usage usage);
        void UpdateTiming(Timing timing);
        void EngineStarting();
        void EngineStarted();
        void TriggerHeartBeatSend();
        void TriggerCliUsageSend();
    }
}
