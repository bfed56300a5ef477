using System;
using System.Threading;
using System.Threading.Tasks;

namespace Docker.ApiServices.StateMachines
{
    /// <summary>
    /// Drives one container engine through its states. Requests are handled one at a time; each
    /// asks the current state to begin the transition and then waits for that transition outside
    /// the lock, so a later request (a stop during a start) can cancel it.
    /// </summary>
    public class EngineStateMachine : IEngineStateMachine
    {
        private readonly IEngineStateChangeSink _sink;
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
        private volatile IInternalEngineState _currentState;

        public EngineStateMachine(IContainerEngine engine, IEngineStateChangeSink sink)
        {
            ContainerEngine = engine;
            _sink = sink;
            _currentState = new StoppedState(this);
        }

        internal IContainerEngine ContainerEngine { get; }

        /// <summary>
        /// Every new state is posted to the sink.
        /// </summary>
        internal IInternalEngineState CurrentState
        {
            get => _currentState;
            set
            {
                _currentState = value;
                _sink.Post(this, value);
            }
        }

        IEngineState IEngineStateMachine.CurrentState => _currentState;

        public EngineType Type => ContainerEngine.Type;

        public ValueTask StartProxyAsync() => ContainerEngine.StartProxyAsync();

        public Task StartAsync() => RunAsync(state => state.BeginStartAsync());

        public Task StopAsync() => RunAsync(state => state.BeginStopAsync());

        public Task DestroyAsync(bool keepData = false) => RunAsync(state => state.BeginDestroyAsync(keepData));

        private async Task RunAsync(Func<IInternalEngineState, Task<IEngineState>> begin)
        {
            IEngineState next;
            await _lock.WaitAsync().ConfigureAwait(false);
            try
            {
                next = await begin(_currentState).ConfigureAwait(false);
            }
            finally
            {
                _lock.Release();
            }

            if (next is IEngineTransition transition)
            {
                await transition;
            }
        }
    }
}
