using System.IO;

namespace Docker.Core.Logging
{
    public interface ILogger
    {
        void Info(string message);
        void Warning(string message);
        void Error(string message);
        void Debug(string message);
        void Log(ChannelType channel, string message);
        void Raw(string rawLog);
        string AllLogs();
        Stream AsStream();
    }
}
