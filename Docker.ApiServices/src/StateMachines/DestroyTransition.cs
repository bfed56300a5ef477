using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Docker.ApiServices.StateMachines
{
    /// <summary>
    /// Stops the engine, then destroys it (keeping its data when asked), and ends in the destroyed
    /// state. A failure leaves the engine unstable.
    /// </summary>
    public class DestroyTransition : IInternalEngineState, IEngineTransition
    {
        private readonly EngineStateMachine _stateMachine;
        private readonly bool _keepData;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private Task _task;

        internal DestroyTransition(EngineStateMachine stateMachine, bool keepData)
        {
            _stateMachine = stateMachine;
            _keepData = keepData;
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
                await _stateMachine.ContainerEngine.DoDestroyAsync(_keepData).WrapAsyncInCancellationException(cancellationToken).ConfigureAwait(false);
                _stateMachine.CurrentState = new DestroyedState(_stateMachine);
            }
            catch (Exception ex)
            {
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

        /// <summary>
        /// A repeated destroy request joins the one in progress.
        /// </summary>
        Task<IEngineState> IInternalEngineState.BeginDestroyAsync(bool keepData)
        {
            return Task.FromResult((IEngineState) this);
        }

        /// <summary>
        /// Start and stop wait for the destroy to finish; a failed destroy is rethrown.
        /// </summary>
        async Task<IEngineState> IInternalEngineState.BeginStartAsync()
        {
            await this;
            return await _stateMachine.CurrentState.BeginStartAsync().ConfigureAwait(false);
        }

        async Task<IEngineState> IInternalEngineState.BeginStopAsync()
        {
            await this;
            return await _stateMachine.CurrentState.BeginStopAsync().ConfigureAwait(false);
        }
    }
}
