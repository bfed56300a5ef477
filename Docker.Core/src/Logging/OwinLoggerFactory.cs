/*
 * Creates an OwinLogger for each name; all of them share the debug-logging flag given here, which
 * is off by default.
 */
using Microsoft.Owin.Logging;

namespace Docker.Core.Logging
{
    public class OwinLoggerFactory : ILoggerFactory
    {
        private readonly bool _debugLogging;

        public OwinLoggerFactory(bool debugLogging = false)
        {
            _debugLogging = debugLogging;
        }

        public Microsoft.Owin.Logging.ILogger Create(string name)
        {
            return new OwinLogger(name, _debugLogging);
        }
    }
}
