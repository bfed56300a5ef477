using System.Threading.Tasks;

namespace Docker.ApiServices.StateMachines
{
    /// <summary>
    /// State interface accessible only to the implementation of the state machines.
    /// The IsValid method is similar to a precondition.
    /// Each Begin* method must only be called if IsValid is true.
    /// </summary>
    interface IInternalEngineState : IEngineState
    {
        /// <summary>
        /// Asynchronously stops then destroys the engine (and its data if keepData is false).
        /// Only moves to the Destroyed state once engine's data have been destroyed.
        /// May transition to the Stopped state first.
        /// If this transition is finished from a different state, the state returned is the Destroyed state.
        /// It can fail with any startup error, or OperationCancelledException.
        /// </summary>
        Task<IEngineState> BeginDestroyAsync(bool keepData);
        /// <summary>
        /// Asynchronously stops then starts the engine state machine.
        /// It can fail with any startup error, or OperationCancelledException.
        /// </summary>
        Task<IEngineState> BeginStartAsync();
        /// <summary>
        /// Asynchronously stops the engine state machine.
        /// It can fail with any shutdown error, or OperationCancelledException.
        /// </summary>
        Task<IEngineState> BeginStopAsync();
    }
}
