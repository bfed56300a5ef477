/*
 * Engine state that records the exception of a failure; start and stop requests throw
 * InvalidTransitionException, so destroying the engine is the only transition this state allows.
 */
using System;
using System.Threading.Tasks;

namespace Docker.ApiServices.StateMachines
{
    public class UnstableState : IInternalEngineState
    {
        private readonly EngineStateMachine _stateMachine;
        
        public UnstableState(EngineStateMachine stateMachine, Exception ex)
        {
            _stateMachine = stateMachine;
            Exception = ex;
        }
        
        public Exception Exception { get; }
        
        Task<IEngineState> IInternalEngineState.BeginDestroyAsync(bool keepData)
        {
            // As in StoppedState, the transition is made current before it begins, so its final
            // state assignment wins.
            DestroyTransition result = new DestroyTransition(_stateMachine, keepData);
            _stateMachine.CurrentState = result;
            result.Begin();
            return Task.FromResult((IEngineState) result);
        }

        Task<IEngineState> IInternalEngineState.BeginStartAsync()
        {
            throw new InvalidTransitionException("Cannot start from an unstable state");
        }
        
        Task<IEngineState> IInternalEngineState.BeginStopAsync()
        {
            throw new InvalidTransitionException("Cannot stop from an unstable state");
        }
    }
}
