/*
 * Serializable exception with the usual three constructors; the parameterless one leaves Message
 * at the base default, and the protected one rebuilds it from serialization data.
 */
using System;
using System.Runtime.Serialization;

namespace Docker.Core.BackendAPI
{
    [Serializable]
    public class ServiceNotInstalledException : Exception
    {
        public ServiceNotInstalledException()
        {
        }

        public ServiceNotInstalledException(string message)
            : base(message)
        {
        }

        protected ServiceNotInstalledException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
