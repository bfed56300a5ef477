/*
 * Serializable exception with message-only constructors; the parameterless one passes an empty
 * string, so Message is empty instead of the runtime's default text.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Docker.Core.Backend
{
    [Serializable]
    public class BackendQuitException : Exception
    {
        public BackendQuitException()
            : base("")
        {
        }

        public BackendQuitException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Deserialization constructor; the attribute demands serialization-formatter permission
        /// from callers.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        protected BackendQuitException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
