/*
 * An ILogger that discards everything: each logging call does nothing and AllLogs returns an empty
 * string.
 */
using Docker.Core.Logging;

namespace Docker.Core
{
    public class NullLogger : ILogger
    {

        public string AllLogs()
        {
            return "";
        }

        public void Debug(string message)
        {
        }

        public void Error(string message)
        {
        }

        public void Info(string message)
        {
        }

        public void Log(ChannelType channel, string message)
        {
        }

        public void Raw(string rawLog)
        {
        }

        public void Warning(string message)
        {
        }

        public System.IO.Stream AsStream()
        {
            // Stream.Null drops writes and reads as empty, so callers can still write to it.
            return System.IO.Stream.Null;
        }
    }
}
