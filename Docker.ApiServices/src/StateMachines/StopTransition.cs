/*
 * Stops the engine on a background task, leaving the state machine in StoppedState on success or
 * UnstableState on any failure, cancellation included. Start requests during the stop are
 * rejected, repeated stop requests return the running transition, and destroy requests wait for
 * the stop to finish first.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Docker.Core;

namespace Docker.ApiServices.StateMachines
{
    public class StopTransition : IInternalEngineState, IEngineTransition
    {
        private readonly EngineStateMachine _stateMachine;
        private Task _task;
        
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        
        internal StopTransition(EngineStateMachine stateMachine)
        {
            _stateMachine = stateMachine;
        }

        internal void Begin()
        {
            _task = Task.Run(() => DoRunAsync(_cts.Token));
        }

        private async Task DoRunAsync(CancellationToken cancellationToken)
        {
            try
            {
                await _stateMachine.ContainerEngine.DoStopAsync(cancellationToken).WrapAsyncInCancellationException(cancellationToken).ConfigureAwait(false);
                _stateMachine.CurrentState = new StoppedState(_stateMachine);
            }
            catch (Exception ex)
            {
                // Cancellation arrives here as OperationCanceledException too, so a cancelled stop
                // also counts as unstable; the rethrow faults the transition's task for anyone
                // awaiting it.
                _stateMachine.CurrentState = new UnstableState(_stateMachine, ex);
                throw;
            }
        }
        
        public TaskAwaiter GetAwaiter()
        {
            return _task.GetAwaiter();
        }
        
        public Task CancelAndWaitAsync()
        {
            _cts.Cancel();
            return _task.SwallowCancellationExceptions();
        }

        async Task<IEngineState> IInternalEngineState.BeginDestroyAsync(bool keepData)
        {
            // Awaiting the transition waits for the stop; if the stop failed, its exception is
            // rethrown here and the destroy is not forwarded.
            await this;
            return await _stateMachine.CurrentState.BeginDestroyAsync(keepData).ConfigureAwait(false);
        }

        Task<IEngineState> IInternalEngineState.BeginStartAsync()
        {
            throw new InvalidTransitionException("Cannot start while stopping");
        }
        
        Task<IEngineState> IInternalEngineState.BeginStopAsync()
        {
            return Task.FromResult((IEngineState) this);
        }
    }
}
