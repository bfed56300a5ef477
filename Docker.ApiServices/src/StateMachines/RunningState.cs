using System;
using System.Threading.Tasks;

namespace Docker.ApiServices.StateMachines
{
    public class RunningState : IInternalEngineState
    {
        private readonly EngineStateMachine _stateMachine;

        internal RunningState(EngineStateMachine stateMachine)
        {
            _stateMachine = stateMachine;
        }

        Task<IEngineState> IInternalEngineState.BeginDestroyAsync(bool keepData) => StateTransitions.Destroy(_stateMachine, keepData);

        /// <summary>
        /// Starting an engine that runs already is a no-op.
        /// </summary>
        Task<IEngineState> IInternalEngineState.BeginStartAsync() => Task.FromResult((IEngineState) this);

        Task<IEngineState> IInternalEngineState.BeginStopAsync() => StateTransitions.Stop(_stateMachine);
    }

    /// <summary>
    /// Entered when a start fails; the engine has been stopped again, so start retries and stop
    /// settles in the stopped state.
    /// </summary>
    public class FailedToStartState : IInternalEngineState
    {
        private readonly EngineStateMachine _stateMachine;

        public FailedToStartState(EngineStateMachine stateMachine, Exception ex)
        {
            _stateMachine = stateMachine;
            Exception = ex;
        }

        public Exception Exception { get; }

        Task<IEngineState> IInternalEngineState.BeginDestroyAsync(bool keepData) => StateTransitions.Destroy(_stateMachine, keepData);

        Task<IEngineState> IInternalEngineState.BeginStartAsync() => StateTransitions.Start(_stateMachine);

        Task<IEngineState> IInternalEngineState.BeginStopAsync() => StateTransitions.Stop(_stateMachine);
    }

    /// <summary>
    /// The engine and its data are gone. Destroying again or stopping does nothing; a start
    /// creates the engine anew.
    /// </summary>
    public class DestroyedState : IInternalEngineState
    {
        private readonly EngineStateMachine _stateMachine;

        internal DestroyedState(EngineStateMachine stateMachine)
        {
            _stateMachine = stateMachine;
        }

        Task<IEngineState> IInternalEngineState.BeginDestroyAsync(bool keepData) => Task.FromResult((IEngineState) this);

        Task<IEngineState> IInternalEngineState.BeginStartAsync() => StateTransitions.Start(_stateMachine);

        Task<IEngineState> IInternalEngineState.BeginStopAsync() => Task.FromResult((IEngineState) this);
    }

    /// <summary>
    /// Enters a transition: CurrentState is set before Begin, as StoppedState does, so a run that
    /// ends quickly cannot have its final state overwritten.
    /// </summary>
    internal static class StateTransitions
    {
        public static Task<IEngineState> Start(EngineStateMachine stateMachine)
        {
            var result = new StartTransition(stateMachine);
            stateMachine.CurrentState = result;
            result.Begin();
            return Task.FromResult((IEngineState) result);
        }

        public static Task<IEngineState> Stop(EngineStateMachine stateMachine)
        {
            var result = new StopTransition(stateMachine);
            stateMachine.CurrentState = result;
            result.Begin();
            return Task.FromResult((IEngineState) result);
        }

        public static Task<IEngineState> Destroy(EngineStateMachine stateMachine, bool keepData)
        {
            var result = new DestroyTransition(stateMachine, keepData);
            stateMachine.CurrentState = result;
            result.Begin();
            return Task.FromResult((IEngineState) result);
        }
    }
}
