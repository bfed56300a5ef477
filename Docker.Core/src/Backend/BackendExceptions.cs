/*
 * Defines the exceptions the backend raises for a failed engine teardown, Windows features it
 * still needs, a conflicting Windows policy, missing or outdated WSL pieces, and recoverable
 * warnings. Each type is marked serializable, and any type with its own data follows the same
 * pattern: GetObjectData writes the extra value under a fixed key and the protected serialization
 * constructor reads it back under that key. The two keys must match, or deserialization fails or
 * loses the value. Types without their own data only pass serialization through to Exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Permissions;
using Docker.Core.Features;

namespace Docker.Core.Backend
{
    /// <summary>
    /// Reports a failed teardown of a container engine and keeps which engine mode was being
    /// destroyed.
    /// </summary>
    [Serializable]
    public class BackendDestroyException : Exception
    {
        public ContainerEngineMode Mode { get; }

        /// <summary>
        /// Uses the inner exception's message as its own, so a null ex throws
        /// NullReferenceException while the base arguments are evaluated.
        /// </summary>
        public BackendDestroyException(ContainerEngineMode mode, Exception ex) : base(ex.Message, ex)
        {
            Mode = mode;
        }

        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // The key "Mode" must stay identical to the one read in the serialization constructor
            // below.
            info.AddValue("Mode", Mode, typeof(ContainerEngineMode));
        }

        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        protected BackendDestroyException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Reads the value stored by GetObjectData under the same key and casts it back to the
            // enum.
            Mode = (ContainerEngineMode)info.GetValue("Mode", typeof(ContainerEngineMode));
        }
    }

    [Serializable]
    public class BackendException : Exception
    {
        /// <summary>
        /// Only wraps another exception, reusing its message. It adds no state of its own.
        /// </summary>
        public BackendException(Exception ex) : base(ex.Message, ex)
        {
        }

        protected BackendException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    [Serializable]
    public class BackendInstallFeatureException : Exception
    {
        public IReadOnlyCollection<Feature> Features { get; }

        /// <summary>
        /// AsReadOnly wraps the caller's list rather than copying it, so later changes to that list
        /// show through Features. The message is a fixed string, not built from the features.
        /// </summary>
        public BackendInstallFeatureException(List<Feature> features) : base("BackendInstallFeatureException")
        {
            this.Features = features.AsReadOnly();
        }

        /// <summary>
        /// Takes the features the backend reported missing; suggestWsl2 tells that the WSL 2 engine
        /// can run instead.
        /// </summary>
        public BackendInstallFeatureException(IEnumerable<WindowsFeature> features, bool suggestWsl2)
            : this(features.Select(f => new Feature(f.Name, f.Description)).ToList())
        {
            // The list-only constructor leaves SuggestWSL2 false.
            SuggestWSL2 = suggestWsl2;
        }

        public bool SuggestWSL2 { get; }

        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // Stored as Feature[] and cast back on read, so Features is copied into an array
            // first whatever collection backs it.
            info.AddValue("Features", Features.ToArray(), typeof(Feature[]));
        }

        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        protected BackendInstallFeatureException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // An array already implements IReadOnlyCollection, so the deserialized value is
            // assigned directly without wrapping.
            this.Features = (Feature[])info.GetValue("Features", typeof(Feature[]));
        }
    }

    [Serializable]
    public class BackendConflictingPolicyException : Exception
    {
        private readonly string _policy;

        public string Policy
        {
            get { return _policy; }
        }

        /// <summary>
        /// With this constructor Policy stays null and the message is Exception's default.
        /// </summary>
        public BackendConflictingPolicyException()
        {
        }

        /// <summary>
        /// For example, policy "X" gives the message "Windows policy X is conflicting with current
        /// operation".
        /// </summary>
        public BackendConflictingPolicyException(string policy)
            : base($"Windows policy {policy} is conflicting with current operation")
        {
            _policy = policy;
        }

        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("Policy", _policy, typeof(string));
        }

        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        protected BackendConflictingPolicyException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            _policy = (string)info.GetValue("Policy", typeof(string));
        }
    }

    /// <summary>
    /// This and the two WSL types after it carry no data. The exception type alone tells the caller
    /// which WSL prerequisite failed.
    /// </summary>
    [Serializable]
    public class WslWindowsVersionTooLowException : Exception
    {
        public WslWindowsVersionTooLowException()
        {
        }

        protected WslWindowsVersionTooLowException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    [Serializable]
    public class WslNotInstalledException : Exception
    {
        public WslNotInstalledException()
        {
        }

        protected WslNotInstalledException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    [Serializable]
    public class WslKernelUpdateNotInstalledException : Exception
    {
        public WslKernelUpdateNotInstalledException()
        {
        }

        protected WslKernelUpdateNotInstalledException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    [Serializable]
    public class BackendWarnException : Exception
    {
        // Use this exception if Backend Engine can recover by itself.
        public BackendWarnException() : base("")
        {
        }

        /// <summary>
        /// Lets the caller describe the recoverable condition, unlike the parameterless form.
        /// </summary>
        public BackendWarnException(string message) : base(message)
        {
        }

        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        protected BackendWarnException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
