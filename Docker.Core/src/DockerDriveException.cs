/*
 * Exception for drive-related failures, built on DockerException.
 */
using System;
using System.Runtime.Serialization;

namespace Docker.Core {
  [Serializable]
  public class DockerDriveException : DockerException {
    public DockerDriveException(string message) : base(message) { }
    public DockerDriveException(string message, Exception ex) : base(message, ex) { }
    /// <summary>
    /// The protected constructor lets the serializer rebuild the exception, as [Serializable]
    /// exceptions require.
    /// </summary>
    protected DockerDriveException(SerializationInfo info, StreamingContext context) : base(info, context) { }
  }
}
