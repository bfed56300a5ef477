/*
 * An exception type for the program's own failures, with a message-only constructor and one that
 * wraps an inner exception.
 */
using System;
using System.Runtime.Serialization;

namespace Docker.Core
{
    [Serializable]
    public class DockerException : Exception
    {
        public DockerException(string message) : base(message)
        {
        }

        public DockerException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Rebuilds the exception from SerializationInfo, as [Serializable] requires.
        /// </summary>
        protected DockerException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
