/*
 * Stopped engine state: start and destroy requests each install and launch a matching transition,
 * while a stop request is a no-op that returns this state.
 */
using System.Threading.Tasks;

namespace Docker.ApiServices.StateMachines
{
    public class StoppedState : IInternalEngineState
    {
        private readonly EngineStateMachine _stateMachine;
        
        internal StoppedState(EngineStateMachine stateMachine)
        {
            _stateMachine = stateMachine;
        }

        Task<IEngineState> IInternalEngineState.BeginDestroyAsync(bool keepData)
        {
            DestroyTransition result = new DestroyTransition(_stateMachine, keepData);
            // The transition becomes current before Begin, so the state it sets when its
            // background run ends is not overwritten by this assignment.
            _stateMachine.CurrentState = result;
            result.Begin();
            return Task.FromResult((IEngineState) result);
        }

        Task<IEngineState> IInternalEngineState.BeginStartAsync()
        {
            StartTransition result = new StartTransition(_stateMachine);
            _stateMachine.CurrentState = result;
            result.Begin();
            return Task.FromResult((IEngineState) result);
        }

        Task<IEngineState> IInternalEngineState.BeginStopAsync()
        {
            return Task.FromResult((IEngineState) this);
        }
    }
}
