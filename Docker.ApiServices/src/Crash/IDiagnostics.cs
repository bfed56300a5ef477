/*
 * Contract for gathering diagnostics into a string, stopping a gather, and uploading with a
 * cancellation source.
 */
using System.Threading;
using Docker.Core.Di;

namespace Docker.ApiServices.Crash
{
    [ImplementedBy(typeof(Diagnostics))]
    public interface IDiagnostics
    {
        string Gather();
        void StopGather();
        void Upload(CancellationTokenSource cts);
    }
}
