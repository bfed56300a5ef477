using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Docker.ApiServices.Analytics
{
    /// <summary>
    /// Adds up command usage and timings, and sends them once a day (or when triggered) as the
    /// daily heartbeat and the daily CLI usage; each send starts a new count.
    /// </summary>
    public class DailyHeartbeat : IDailyHeartbeat
    {
        public const string EngineStartTiming = "engineStart";

        private readonly IAnalytics _analytics;
        private readonly object _lock = new object();
        private Dictionary<string, int> _usage = new Dictionary<string, int>();
        private Dictionary<string, int> _cliUsage = new Dictionary<string, int>();
        private List<Timing> _timings = new List<Timing>();
        private DateTime? _engineStarting;
        private Timer _timer;

        public DailyHeartbeat(IAnalytics analytics)
        {
            _analytics = analytics;
        }

        public void Start()
        {
            _timer = new Timer(_ =>
            {
                TriggerHeartBeatSend();
                TriggerCliUsageSend();
            }, null, TimeSpan.FromDays(1), TimeSpan.FromDays(1));
        }

        public void UpdateUsage(Usage usage) => Add(false, usage);

        public void UpdateCliUsage(Usage usage) => Add(true, usage);

        public void UpdateTiming(Timing timing)
        {
            lock (_lock)
            {
                _timings.Add(timing);
            }
        }

        public void EngineStarting()
        {
            lock (_lock)
            {
                _engineStarting = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// The time since EngineStarting is recorded as a timing; a start with no EngineStarting
        /// before it records nothing.
        /// </summary>
        public void EngineStarted()
        {
            lock (_lock)
            {
                if (_engineStarting.HasValue)
                {
                    _timings.Add(new Timing { Name = EngineStartTiming, Duration = (long)(DateTime.UtcNow - _engineStarting.Value).TotalMilliseconds });
                    _engineStarting = null;
                }
            }
        }

        public void TriggerHeartBeatSend()
        {
            Dictionary<string, int> usage;
            List<Timing> timings;
            lock (_lock)
            {
                usage = _usage;
                timings = _timings;
                _usage = new Dictionary<string, int>();
                _timings = new List<Timing>();
            }
            _analytics.Track(AnalyticEvents.DailyHeartbeat, new Dictionary<string, object>
            {
                { "usage", usage },
                { "timings", timings.GroupBy(t => t.Name).ToDictionary(g => g.Key, g => (long)g.Average(t => t.Duration)) },
            });
        }

        public void TriggerCliUsageSend()
        {
            Dictionary<string, int> usage;
            lock (_lock)
            {
                usage = _cliUsage;
                _cliUsage = new Dictionary<string, int>();
            }
            _analytics.Track(AnalyticEvents.DailyCliUsage, new Dictionary<string, object> { { "usage", usage } });
        }

        /// <summary>
        /// Counts are kept per command, prefixed by its context when there is one.
        /// </summary>
        private void Add(bool cli, Usage usage)
        {
            var key = string.IsNullOrEmpty(usage.Context) ? usage.Command : usage.Context + "/" + usage.Command;
            lock (_lock)
            {
                var counts = cli ? _cliUsage : _usage;
                counts.TryGetValue(key, out var count);
                counts[key] = count + usage.Count;
            }
        }
    }

    /// <summary>
    /// Sends the heartbeat event once an hour while the application runs.
    /// </summary>
    public class Heartbeat
    {
        private readonly IAnalytics _analytics;
        private Timer _timer;

        public Heartbeat(IAnalytics analytics)
        {
            _analytics = analytics;
        }

        public void Start()
        {
            _timer = new Timer(_ => _analytics.Track(AnalyticEvents.Heartbeat), null, TimeSpan.Zero, TimeSpan.FromHours(1));
        }
    }
}
