using System;

namespace Docker.Core.Logging
{
    public class LogEntry
    {
        public LogEntry(DateTime time, ChannelType channel, string source, string message)
        {
            Time = time;
            Channel = channel;
            Source = source;
            Message = message;
        }

        public DateTime Time { get; }
        public ChannelType Channel { get; }
        public string Source { get; }
        public string Message { get; }

        public override string ToString()
        {
            return $"[{Time:yyyy-MM-ddTHH:mm:ss.fffffffZ}][{Source}][{Channel}] {Message}";
        }
    }
}
