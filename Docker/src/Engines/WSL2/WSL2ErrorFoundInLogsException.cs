/*
 * Exception that the fail-fast log filter places on its task when a known startup error line
 * appears.
 */
using System;

namespace Docker.Engines.WSL2
{
    public class WSL2ErrorFoundInLogsException : Exception
    {
        public WSL2ErrorFoundInLogsException() { }
        public WSL2ErrorFoundInLogsException(string message) : base(message) { }
    }
}
