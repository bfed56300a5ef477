namespace Docker.Core.HyperV;

using System;
using System.Runtime.Serialization;

/// <summary>
///     Thrown when multiple VMs named DockerDesktopVM have been found
/// </summary>
[Serializable]
public class MultipleVMFoundException : VMInvalidStateMustRecreateException
{
    /// <summary>
    ///     class constructor
    /// </summary>
    public MultipleVMFoundException()
        : this("Multiple VMs named DockerDesktopVM have been found")
    {
    }

    /// <summary>
    ///     class constructor
    /// </summary>
    public MultipleVMFoundException(string message)
        : base(message)
    {
    }

    /// <summary>
    ///     class constructor
    /// </summary>
    public MultipleVMFoundException(string message, Exception inner)
        : base(message, inner)
    {
    }

    /// <summary>
    ///     serialization constructor
    /// </summary>
    protected MultipleVMFoundException(SerializationInfo info, StreamingContext context)
        : base(info, context)
    {
    }
}
