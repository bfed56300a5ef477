namespace Docker.Core.HyperV;

using System;
using System.Runtime.Serialization;

/// <summary>
///     Thrown when the VM configuration is not correct and should be removed
/// </summary>
[Serializable]
public class InvalidVMConfigurationException : VMInvalidStateMustRecreateException
{
    /// <summary>
    ///     class constructor
    /// </summary>
    public InvalidVMConfigurationException()
    {
    }

    /// <summary>
    ///     class constructor
    /// </summary>
    public InvalidVMConfigurationException(string message)
        : base(message)
    {
    }

    /// <summary>
    ///     class constructor
    /// </summary>
    public InvalidVMConfigurationException(string message, Exception inner)
        : base(message, inner)
    {
    }

    /// <summary>
    ///     serialization constructor
    /// </summary>
    protected InvalidVMConfigurationException(SerializationInfo info, StreamingContext context)
        : base(info, context)
    {
    }
}
