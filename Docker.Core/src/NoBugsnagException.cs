/*
 * Serializable exception type that carries only a message and passes it to DockerException.
 */
using System;

namespace Docker.Core
{
    [Serializable]
    public class NoBugsnagException : DockerException
    {
        public NoBugsnagException(string message) : base(message)
        {
        }
    }
}
