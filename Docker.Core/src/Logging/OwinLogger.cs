/*
 * Routes OWIN log events into the app logger, mapping trace levels to channels and dropping
 * debug-level events unless debug logging was enabled.
 */
using System;
using System.Diagnostics;
using Microsoft.Owin.Logging;

namespace Docker.Core.Logging
{
    public class OwinLogger : Microsoft.Owin.Logging.ILogger
    {
        private readonly bool _debugLogging;
        private readonly Logger _logger;

        public OwinLogger(string name, bool debugLogging)
        {
            _debugLogging = debugLogging;
            _logger = new Logger(name);
        }

        /// <summary>
        /// Returns true in every case, including dropped events; an event with null state is
        /// skipped before anything is formatted.
        /// </summary>
        public bool WriteCore(TraceEventType eventType, int eventId, object state, System.Exception exception,
            Func<object, System.Exception, string> formatter)
        {
            if (state == null)
            {
                return true;
            }

            var channelType = GetChannelType(eventType);
            // The enum's default value is filtered in the same way as Debug.
            if (channelType == ChannelType.Debug || channelType == default(ChannelType))
            {
                if (_debugLogging == false)
                {
                    return true;
                }
            }

            _logger.Log(channelType, formatter(state, exception));
            return true;
        }


        /// <summary>
        /// Verbose and the activity events Start, Stop, Suspend, Resume and Transfer map to Debug;
        /// any other value throws ArgumentOutOfRangeException, which propagates out of WriteCore.
        /// </summary>
        public ChannelType GetChannelType(TraceEventType traceEventType)
        {
            switch (traceEventType)
            {
                case TraceEventType.Critical:
                    return ChannelType.Panic;
                case TraceEventType.Error:
                    return ChannelType.Error;
                case TraceEventType.Warning:
                    return ChannelType.Warning;
                case TraceEventType.Information:
                    return ChannelType.Info;
                case TraceEventType.Verbose:
                case TraceEventType.Start:
                case TraceEventType.Stop:
                case TraceEventType.Suspend:
                case TraceEventType.Resume:
                case TraceEventType.Transfer:
                    return ChannelType.Debug;
                default:
                    throw new ArgumentOutOfRangeException(nameof(traceEventType), traceEventType, null);
            }
        }
    }
}
