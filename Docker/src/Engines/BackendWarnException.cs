/*
 * Exception that wraps a plain message and carries no other state.
 */
using System;

namespace Docker.Engines
{
    public class BackendWarnException : Exception
    {
        public BackendWarnException(string message)
            : base(message)
        {
        }
    }
}
