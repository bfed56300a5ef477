/*
 * Creates one OwinLogger per name, giving each the same debug-logging switch, which is off unless
 * the constructor is told otherwise.
 */
using Microsoft.Owin.Logging;

namespace Docker.HttpApi.Logging
{
	public class OwinLoggerFactory : ILoggerFactory
	{
		private readonly bool _debugLogging;

		public OwinLoggerFactory(bool debugLogging = false)
		{
			_debugLogging = debugLogging;
		}

		public ILogger Create(string name)
		{
			return new OwinLogger(name, _debugLogging);
		}
	}
}
