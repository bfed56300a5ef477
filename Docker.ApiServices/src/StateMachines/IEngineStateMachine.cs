using System.Threading.Tasks;
using Docker.Core;
using Docker.Core.Di;

namespace Docker.ApiServices.StateMachines
{
        public interface IEngineStateMachine
        {
            /// <summary>
            /// Holds the current state of this state machine.
            /// </summary>
            IEngineState CurrentState { get; }
            EngineType Type { get; }
            /// <summary>
            /// Starts the engine if it isn't already started.
            /// </summary>
            ValueTask StartProxyAsync();
            /// <summary>
            /// Starts the engine fully (including networkd and the proxy, if necessary) if it isn't already started.
            /// This will fail if the engine isn't properly setup.
            /// </summary>
            Task StartAsync();
            /// <summary>
            /// Fully stops the engine if it isn't already stopped.
            /// </summary>
            Task StopAsync();
            /// <summary>
            /// Destroys the engine and its data directory.
            /// If this happens during startup, the startup fails.
            /// If the engine is already destroyed, do nothing.
            /// </summary>
            /// <param name="keepData">Optional: if true, keep the data directory</param>
            Task DestroyAsync(bool keepData);
        }
}
