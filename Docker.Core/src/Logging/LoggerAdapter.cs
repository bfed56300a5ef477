/*
 * Forwards the named-pipe HTTP library's error and warning messages to the app logger and drops
 * its verbose messages.
 */
using HttpOverStream.Logging;

namespace Docker.Core.Logging
{
    public class LoggerAdapter : ILoggerHttpOverStream
    {
        private readonly ILogger _logger;

        public LoggerAdapter(ILogger logger)
        {
            _logger = logger;
        }

        public void LogError(string message)
        {
            _logger.Error(message);
        }

        public void LogWarning(string message)
        {
            _logger.Warning(message);
        }

        public void LogVerbose(string message)
        {
            // Ignore for now
        }
    }
}
