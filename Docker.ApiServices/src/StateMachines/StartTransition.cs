/*
 * Runs an engine start on a background task and decides the resulting state of the shared state
 * machine. A failed start is stopped, preconditions are rechecked, and the start is tried once
 * more. Cancellation at either attempt instead runs a StopTransition and ends in
 * FailedToStartState, while a failing cleanup stop ends in UnstableState. While it runs, the
 * transition is the current state, so start requests return it, and stop or destroy requests
 * cancel it, wait, then forward to whatever state it left behind.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Docker.Core;

namespace Docker.ApiServices.StateMachines
{
    public class StartTransition : IInternalEngineState, IEngineTransition
    {
        private readonly EngineStateMachine _stateMachine;
        private Task _task;

        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        
        internal StartTransition(EngineStateMachine stateMachine)
        {
            _stateMachine = stateMachine;
        }

        internal void Begin()
        {
            // The task is stored so that awaiting the transition and cancelling it both observe
            // this same run.
            _task = Task.Run(() => DoRunAsync(_cts.Token));
        }

        private async Task DoRunAsync(CancellationToken cancellationToken)
        {
            try
            {
                await _stateMachine.ContainerEngine.DoStartAsync(cancellationToken).WrapAsyncInCancellationException(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException ex)
            {
                // The partly started engine is stopped through a full StopTransition, made current
                // first so concurrent requests see a stop in progress.
                StopTransition stopTransition = new StopTransition(_stateMachine);
                _stateMachine.CurrentState = stopTransition;
                stopTransition.Begin();
                await stopTransition;
                _stateMachine.CurrentState = new FailedToStartState(_stateMachine, ex);
                throw;
            }
            catch (Exception ex)
            {
                // Captured so the first start error, with its original stack trace, is what
                // propagates if the cleanup stop also fails.
                ExceptionDispatchInfo capturedException = ExceptionDispatchInfo.Capture(ex);
                try
                {
                    await _stateMachine.ContainerEngine.DoStopAsync(cancellationToken).WrapAsyncInCancellationException(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex2)
                {
                    // A failed cleanup stop leaves the engine in an unknown condition, so no retry
                    // is attempted.
                    _stateMachine.CurrentState = new UnstableState(_stateMachine, ex2);
                    capturedException.Throw();
                }

                try
                {
                    await _stateMachine.ContainerEngine.DoCheckPreconditionsAsync(cancellationToken).WrapAsyncInCancellationException(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception preconditionException)
                {
                    // Records and rethrows the precondition error.
                    _stateMachine.CurrentState = new FailedToStartState(_stateMachine, preconditionException);
                    throw;
                }
                
                try
                {
                    // Second and last start attempt; a first start that failed, followed by a
                    // clean stop and passing preconditions, leads here.
                    await _stateMachine.ContainerEngine.DoStartAsync(cancellationToken).WrapAsyncInCancellationException(cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException ex2)
                {
                    StopTransition stopTransition = new StopTransition(_stateMachine);
                    _stateMachine.CurrentState = stopTransition;
                    stopTransition.Begin();
                    await stopTransition;
                    _stateMachine.CurrentState = new FailedToStartState(_stateMachine, ex2);
                    throw;
                } 
                catch (Exception ex2)
                {
                    ExceptionDispatchInfo capturedException2 = ExceptionDispatchInfo.Capture(ex2);
                    try
                    {
                        await _stateMachine.ContainerEngine.DoStopAsync(cancellationToken).WrapAsyncInCancellationException(cancellationToken).ConfigureAwait(false);
                        // The state is set only after the stop succeeds, and the retry's error is
                        // then rethrown below.
                        _stateMachine.CurrentState = new FailedToStartState(_stateMachine, ex2);
                    }
                    catch (Exception ex3)
                    {
                        _stateMachine.CurrentState = new UnstableState(_stateMachine, ex3);
                        capturedException2.Throw();
                    }
                    capturedException2.Throw();
                }
            }
            
            _stateMachine.CurrentState = new RunningState(_stateMachine);
        }

        public TaskAwaiter GetAwaiter()
        {
            return _task.GetAwaiter();
        }
        
        /// <summary>
        /// Cancellation surfacing as OperationCanceledException is swallowed, but other failures of
        /// the run still fault the returned task.
        /// </summary>
        public Task CancelAndWaitAsync()
        {
            _cts.Cancel();
            return _task.SwallowCancellationExceptions();
        }
        
        async Task<IEngineState> IInternalEngineState.BeginDestroyAsync(bool keepData)
        {
            try
            {
                await CancelAndWaitAsync().ConfigureAwait(false);
            }
            catch
            {
            }

            // Failures of the cancelled run were ignored above; CurrentState now holds the state
            // the run left behind, such as FailedToStartState or RunningState, and receives the
            // destroy request.
            return await _stateMachine.CurrentState.BeginDestroyAsync(keepData).ConfigureAwait(false);
        }

        Task<IEngineState> IInternalEngineState.BeginStartAsync()
        {
            // A start already in progress satisfies the request, so the same transition is
            // returned.
            return Task.FromResult((IEngineState) this);
        }

        async Task<IEngineState> IInternalEngineState.BeginStopAsync()
        {
            try
            {
                await CancelAndWaitAsync().ConfigureAwait(false);
            }
            catch
            {
            }

            return await _stateMachine.CurrentState.BeginStopAsync().ConfigureAwait(false);
        }
    }
}
