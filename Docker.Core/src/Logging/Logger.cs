using System;
using System.IO;
using System.Text;

namespace Docker.Core.Logging
{
    /// <summary>
    /// Writes each entry to the log file set by <see cref="Initialize"/>, keeps the entries of this
    /// run in memory for <see cref="AllLogs"/>, and copies them to the console as the console mode
    /// says: Verbose and Always copy everything, Quiet only warnings and errors, Off and None nothing.
    /// </summary>
    public class Logger : ILogger
    {
        private static readonly object Lock = new object();
        private static readonly StringBuilder History = new StringBuilder();
        private static string _logPath;
        private static ConsoleMode _consoleMode = ConsoleMode.Off;

        private readonly string _source;

        public Logger(Type type) : this(type.Name)
        {
        }

        public Logger(string source)
        {
            _source = source;
        }

        public static void Initialize(string logPath, ConsoleMode consoleMode)
        {
            lock (Lock)
            {
                _logPath = logPath;
                _consoleMode = consoleMode;
                if (logPath != null)
                {
                    Paths.EnsureParentDirectoryIsCreated(logPath);
                }
            }
        }

        public void Info(string message) => Log(ChannelType.Info, message);

        public void Warning(string message) => Log(ChannelType.Warning, message);

        public void Error(string message) => Log(ChannelType.Error, message);

        public void Debug(string message) => Log(ChannelType.Debug, message);

        public void Log(ChannelType channel, string message)
        {
            Write(new LogEntry(DateTime.UtcNow, channel, _source, message).ToString(), channel);
        }

        public void Raw(string rawLog)
        {
            Write(rawLog, ChannelType.Unknown);
        }

        public string AllLogs()
        {
            lock (Lock)
            {
                return History.ToString();
            }
        }

        /// <summary>
        /// A stream whose written lines are logged as Info entries of this logger (child process output).
        /// </summary>
        public Stream AsStream()
        {
            return new LineStream(Info);
        }

        private static void Write(string line, ChannelType channel)
        {
            lock (Lock)
            {
                History.AppendLine(line);
                if (_logPath != null)
                {
                    try
                    {
                        File.AppendAllText(_logPath, line + Environment.NewLine);
                    }
                    catch (IOException)
                    {
                        // the log file is busy or gone: the entry stays in memory
                    }
                }
                if (_consoleMode == ConsoleMode.Verbose || _consoleMode == ConsoleMode.Always
                    || (_consoleMode == ConsoleMode.Quiet && (channel == ChannelType.Warning || channel == ChannelType.Error)))
                {
                    Console.Error.WriteLine(line);
                }
            }
        }
    }
}
