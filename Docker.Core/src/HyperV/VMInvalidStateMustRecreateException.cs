namespace Docker.Core.HyperV;

using System;
using System.Runtime.Serialization;

/// <summary>
///     Thrown when a VM is in an invalid state and must be removed
/// </summary>
[Serializable]
public class VMInvalidStateMustRecreateException : Exception
{
    /// <summary>
    ///     class constructor
    /// </summary>
    public VMInvalidStateMustRecreateException()
    {
    }

    /// <summary>
    ///     class constructor
    /// </summary>
    public VMInvalidStateMustRecreateException(string message)
        : base(message)
    {
    }

    /// <summary>
    ///     class constructor
    /// </summary>
    public VMInvalidStateMustRecreateException(string message, Exception inner)
        : base(message, inner)
    {
    }

    /// <summary>
    ///     serialization constructor
    /// </summary>
    protected VMInvalidStateMustRecreateException(SerializationInfo info, StreamingContext context)
        : base(info, context)
    {
    }
}
