using System.Threading;
using System.Threading.Tasks;
using Docker.Core;
using Docker.Core.Di;

namespace Docker.ApiServices.StateMachines
{
    /// <summary>
    /// Unspecified is 0, so a default EngineType means no engine was chosen.
    /// </summary>
    public enum EngineType
    {
        Unspecified,
        WindowsContainers,
        LinuxHyperV,
        LinuxWSL2,
        /// <summary>
        /// A Linux engine of no particular backend (the no-op engines).
        /// </summary>
        Linux,
        HyperV = LinuxHyperV,
        Hyperv = LinuxHyperV,
        WSL2 = LinuxWSL2,
    }

    public interface IContainerEngine
    {
        /// <summary>
        /// Start the container engine asynchronously.
        /// Do nothing if it's already started.
        /// Throws if it's been destroyed.
        /// </summary>
        Task DoStartAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Stop the container engine asynchronously.
        /// Do nothing if it's already stopped.
        /// Throws if it's been destroyed.
        /// </summary>
        Task DoStopAsync(CancellationToken cancellationToken);
        /// <summary>
        /// Checks that the engine can start before any start is attempted.
        /// </summary>
        Task DoCheckPreconditionsAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Destroy the engine and its data.
        /// Do nothing if the engine is uninitialized or if it's destroyed already.
        /// </summary>
        /// <param name="keepData">Optional, true to keep the data directory</param>
        Task DoDestroyAsync(bool keepData);

        /// <summary>
        /// Identifies which of the three engine kinds this instance is.
        /// </summary>
        EngineType Type { get; }

        /// <summary>
        /// Returns a ValueTask, which may complete synchronously; await it only once.
        /// </summary>
        ValueTask StartProxyAsync();
    }
}
