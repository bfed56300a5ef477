/*
 * Exception that names a Windows policy blocking the current operation, keeping the name in Policy
 * and in the message.
 */
using System;

namespace Docker.Engines
{
    public class BackendConflictingPolicyException : Exception
    {
        public string Policy { get; }

        public BackendConflictingPolicyException(string policy) : base($@"Windows policy ""{policy}"" is conflicting with current operation")
        {
            Policy = policy;
        }
    }
}
