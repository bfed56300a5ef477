/*
 * Adapts OWIN's logging interface to the program's Logger. Each write maps the trace event type to
 * a channel. It drops Debug and Info entries unless debug logging was enabled, and formats the
 * rest before logging them.
 */
using System;
using System.Diagnostics;
using Docker.Core;
using Microsoft.Owin.Logging;

namespace Docker.HttpApi.Logging
{
	public class OwinLogger : ILogger
	{
		private readonly bool _debugLogging;
		private readonly Logger _logger;

		public OwinLogger(string name, bool debugLogging)
		{
			_debugLogging = debugLogging;
			_logger = new Logger(name);
		}

		public bool WriteCore(
			TraceEventType eventType,
			int eventId,
			object state,
			Exception exception,
			Func<object, Exception, string> formatter)
		{
			// OWIN's IsEnabled check calls WriteCore with null state. Returning true here reports
			// every level as enabled, even when the later filter would drop the entry.
			if (state == null)
			{
				return true;
			}
			var channelType = GetChannelType(eventType);
			if (channelType == ChannelType.Debug || channelType == ChannelType.Info)
			{
				if (!_debugLogging)
				{
					return true;
				}
			}
			var message = formatter(state, exception);
			_logger.Log(channelType, message);
			return true;
		}

		public ChannelType GetChannelType(TraceEventType traceEventType)
		{
			switch (traceEventType)
			{
				case TraceEventType.Critical:
					return ChannelType.Fatal;
				case TraceEventType.Error:
					return ChannelType.Error;
				case TraceEventType.Warning:
					return ChannelType.Warning;
				case TraceEventType.Information:
					return ChannelType.Info;
				case TraceEventType.Verbose:
					return ChannelType.Debug;
				// Activity events are sent to Debug, so they are kept only with debug logging on.
				// Values outside the enum's known members throw.
				case TraceEventType.Start:
				case TraceEventType.Stop:
				case TraceEventType.Suspend:
				case TraceEventType.Resume:
				case TraceEventType.Transfer:
					return ChannelType.Debug;
				default:
					throw new ArgumentOutOfRangeException("traceEventType", traceEventType, null);
			}
		}
	}
}
