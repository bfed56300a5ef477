/*
 * Exception thrown when applying a delta update fails; it keeps the underlying failure as its
 * inner exception.
 */
using System;

namespace Docker.Installer
{
    public class DeltaUpdateFailedException : Exception
    {
        public DeltaUpdateFailedException(Exception exception) : base("Failed to apply delta update", exception)
        {
        }
    }
}
