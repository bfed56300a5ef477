/*
 * Returns constant answers for the backend API actions: it reports that the service needs no
 * manual start, and it resolves every debug version mismatch as a failure.
 */
using System;

namespace Docker.Core.BackendAPI
{
    public class UnattendedBackendAPIActions : IBackendAPIActions
    {
        public bool ShouldStartServiceManually()
        {
            return false;
        }

        public void StartDebugAPIServer(string pipeName)
        {
            throw new NotImplementedException();
        }

        public VersionMismatchResolution NegotiateDebugVersionMismatch(IVersion version)
        {
            return VersionMismatchResolution.Fail;
        }
    }
}
