/*
 * Turns an exception into text for error dialogs and logs. Exceptions implementing
 * IDisplayableException supply their own title and message; others get a generic title and a
 * detailed dump that walks the whole inner-exception tree. GetShortMessage and GetRootException
 * follow only the InnerException chain to its last link.
 */
using System;

namespace Docker.Core
{
    public class ExceptionMessageFormatter
    {
        private readonly Exception _exception;

        public ExceptionMessageFormatter(Exception exception)
        {
            this._exception = exception;
        }

        public string GetErrorWindowTitleText() =>
            _exception is IDisplayableException ex
                ? ex.ErrorWindowTitle
                : "An error occurred";

        public string GetErrorWindowMessageText() =>
            _exception is IDisplayableException ex
                ? ex.ErrorWindowMessage
                : GetDetailedMessage();

        public string GetDetailedMessage() => GetDetailedMessage(_exception);

        public string GetShortMessage() => GetRootException().Message;

        public Exception GetRootException()
        {
            Exception exception = _exception;
            // For an AggregateException this follows only InnerException, which is its first inner
            // exception.
            while (exception.InnerException != null)
            {
                exception = exception.InnerException;
            }

            return exception;
        }

        private string MultiLineIndent(string text, string indent)
        {
            // Prefixes the first line and each line after a newline with indent.
            return indent + text.Replace(Environment.NewLine, Environment.NewLine + indent);
        }

        private string GetDetailedMessage(Exception exception = null, string indent = " ")
        {
            // An exception with a null message yields an empty string, so neither it nor its inner
            // exceptions are printed.
            if (exception == null || exception.Message == null)
            {
                return "";
            }
            string message = $"{exception.GetType()}:{Environment.NewLine}{exception.Message}{Environment.NewLine}";
            if (exception.StackTrace != null)
            {
                message += $"{exception.StackTrace}{Environment.NewLine}";
            }
            // Each level passes indent plus one space down and also indents the returned block by
            // that amount, so indentation compounds: a direct inner exception starts at two spaces
            // and one two levels down at five.
            if (exception is AggregateException aggregateException)
            {
                // Every child of an AggregateException is listed, not only the first.
                foreach (Exception innerException in aggregateException.InnerExceptions)
                {
                    message += $"{Environment.NewLine}{MultiLineIndent(GetDetailedMessage(innerException, indent + " "), indent + " ")}";
                }
            }
            else if (exception.InnerException != null)
            {
                message += $"{Environment.NewLine}{MultiLineIndent(GetDetailedMessage(exception.InnerException, indent + " "), indent + " ")}";
            }
            return message;
        }
    }
}
