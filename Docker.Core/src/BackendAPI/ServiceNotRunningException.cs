/*
 * Serializable exception offering parameterless, message and deserialization constructors, each
 * forwarding directly to the matching Exception base constructor.
 */
using System;
using System.Runtime.Serialization;

namespace Docker.Core.BackendAPI
{
    [Serializable]
    public class ServiceNotRunningException : Exception
    {
        public ServiceNotRunningException()
        {
        }

        public ServiceNotRunningException(string message)
            : base(message)
        {
        }

        protected ServiceNotRunningException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
