/*
 * Logging helpers: an error overload that appends the type, message and stack trace of an
 * exception, and a logger lookup named after a type.
 */
using System;
using System.Diagnostics;

namespace CommunityInstaller
{
    static class LoggerExtensions
    {
        public static void LogError(this ILog log, string message, Exception ex)
        {
            var exMessages = "";
            // An AggregateException is replaced by its direct inner exceptions, each formatted in
            // its own block; a nested aggregate gets just one entry.
            if (ex is AggregateException aex)
            {
                foreach (var exception in aex.InnerExceptions)
                {
                    exMessages += Format(exception);
                }
            }
            else
            {
                exMessages = Format(ex);
            }

            log.LogError(message + exMessages);
        }

        private static string Format(Exception ex)
        {
            return $"{Environment.NewLine}Exception type: {ex.GetType()}, Exception message: {ex.Message}, StackTrace:{Environment.NewLine}{ex.StackTrace}";
        }

        public static ILog GetLog<T>(this ILogManager manager)
        {
            // Uses the simple type name, so GetLog<InstallWorkflow>() asks for the logger named
            // "InstallWorkflow".
            return manager.GetLogger(typeof(T).Name);
        }
    }
}
