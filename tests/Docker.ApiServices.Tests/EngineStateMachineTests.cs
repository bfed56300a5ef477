/*
 * Drives the engine state machine against a scripted in-memory engine and a sink that records
 * every posted state. Assertions then compare the announced state sequence, the steps the engine
 * was asked to run, the current state and the thrown exceptions. Each engine hook appends a step
 * name before it optionally fails, so a test sees both what the machine announced and what it
 * actually did. The cases are a repeated start, one retry after a failed start, a stop that
 * cancels a running start, and recovery from an unstable engine through destroy.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Docker.ApiServices.StateMachines;
using Xunit;

namespace Docker.ApiServices.Tests
{
    public class EngineStateMachineTests
    {
        /// <summary>
        /// An engine whose steps succeed unless told to fail; it records the steps it was asked for.
        /// </summary>
        private class Engine : IContainerEngine
        {
            /// <summary>
            /// Step names in call order, compared as a whole sequence by the assertions.
            /// </summary>
            public readonly ConcurrentQueue<string> Steps = new ConcurrentQueue<string>();
            /// <summary>
            /// Called with the 1-based count of start attempts made on this engine so far, and a
            /// null result lets the attempt succeed. The count never resets, so across several
            /// StartAsync calls the numbers keep rising: 1 and 2, then 3 and so on.
            /// </summary>
            public Func<int, Exception> StartFailure = attempt => null;
            public Exception StopFailure;
            public Exception PreconditionFailure;
            /// <summary>
            /// When set, start signals this source and then waits until its token is cancelled,
            /// which holds the machine inside the start transition.
            /// </summary>
            public TaskCompletionSource<bool> StartGate;
            private int _starts;

            public async Task DoStartAsync(CancellationToken cancellationToken)
            {
                Steps.Enqueue("start");
                if (StartGate != null)
                {
                    StartGate.TrySetResult(true);
                    // This delay never completes on its own, so the call only ends by throwing the
                    // cancellation that the machine's stop triggers.
                    await Task.Delay(Timeout.Infinite, cancellationToken);
                }
                // The attempt is counted only after the gate, so a start cancelled while waiting
                // uses no attempt number.
                var failure = StartFailure(++_starts);
                if (failure != null) throw failure;
            }

            public Task DoStopAsync(CancellationToken cancellationToken)
            {
                Steps.Enqueue("stop");
                return StopFailure == null ? Task.CompletedTask : Task.FromException(StopFailure);
            }

            public Task DoCheckPreconditionsAsync(CancellationToken cancellationToken) { Steps.Enqueue("check"); return PreconditionFailure == null ? Task.CompletedTask : Task.FromException(PreconditionFailure); }
            /// <summary>
            /// The keepData flag is written into the step name, so a test can tell which destroy
            /// call reached the engine.
            /// </summary>
            public Task DoDestroyAsync(bool keepData) { Steps.Enqueue(keepData ? "destroy keeping data" : "destroy"); return Task.CompletedTask; }
            public EngineType Type => EngineType.WSL2;
            public ValueTask StartProxyAsync() => new ValueTask(Task.CompletedTask);
        }

        private class Sink : IEngineStateChangeSink
        {
            public readonly ConcurrentQueue<IEngineState> States = new ConcurrentQueue<IEngineState>();
            public void Post(IEngineStateMachine stateMachine, IEngineState state) => States.Enqueue(state);
            /// <summary>
            /// Type names of the posted states in posting order, so a sequence can be asserted
            /// without comparing instances.
            /// </summary>
            public string[] Names => States.Select(s => s.GetType().Name).ToArray();
        }

        /// <summary>
        /// xUnit builds a new class instance per test, so every test gets a fresh engine, sink and
        /// attempt counter.
        /// </summary>
        private readonly Engine _engine = new Engine();
        private readonly Sink _sink = new Sink();
        private readonly EngineStateMachine _machine;

        public EngineStateMachineTests()
        {
            _machine = new EngineStateMachine(_engine, _sink);
        }

        [Fact]
        public async Task Start_runs_the_engine_and_stop_stops_it()
        {
            Assert.IsType<StoppedState>(((IEngineStateMachine)_machine).CurrentState);
            await _machine.StartAsync();
            // The second start while already running reaches neither the engine nor the sink, as
            // the expected lists below show.
            await _machine.StartAsync();
            await _machine.StopAsync();

            // Each change is announced as a transition followed by the state it reaches.
            Assert.Equal(new[] { "StartTransition", "RunningState", "StopTransition", "StoppedState" }, _sink.Names);
            Assert.Equal(new[] { "start", "stop" }, _engine.Steps);
        }

        [Fact]
        public async Task A_failed_start_is_retried_once_after_a_stop_and_a_check()
        {
            // Only the first attempt fails, so the machine must stop the engine, rerun the
            // precondition check and start once more.
            _engine.StartFailure = attempt => attempt == 1 ? new InvalidOperationException("first") : null;

            await _machine.StartAsync();

            Assert.Equal(new[] { "start", "stop", "check", "start" }, _engine.Steps);
            Assert.IsType<RunningState>(((IEngineStateMachine)_machine).CurrentState);
        }

        [Fact]
        public async Task A_failed_start_ends_failed_with_the_retry_or_the_precondition_error_and_can_start_again()
        {
            _engine.StartFailure = attempt => new InvalidOperationException("attempt " + attempt);

            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _machine.StartAsync());

            // Both attempts fail, and the error from the retry, attempt 2, is the one thrown and
            // kept on the failed state.
            Assert.Equal("attempt 2", error.Message);
            var failed = Assert.IsType<FailedToStartState>(((IEngineStateMachine)_machine).CurrentState);
            Assert.Same(error, failed.Exception);
            // A new start is allowed from the failed state. Here the precondition check fails, and
            // that error becomes the thrown one and the one kept on the state.
            _engine.PreconditionFailure = new NotSupportedException("WSL missing");
            var precondition = await Assert.ThrowsAsync<NotSupportedException>(() => _machine.StartAsync());
            Assert.Same(precondition, Assert.IsType<FailedToStartState>(((IEngineStateMachine)_machine).CurrentState).Exception);
            _engine.PreconditionFailure = null;
            _engine.StartFailure = attempt => null;
            // With both hooks cleared the same machine reaches running, so the failed state is not
            // final.
            await _machine.StartAsync();
            Assert.IsType<RunningState>(((IEngineStateMachine)_machine).CurrentState);
        }

        [Fact]
        public async Task A_stop_during_the_start_cancels_it_and_ends_stopped()
        {
            _engine.StartGate = new TaskCompletionSource<bool>();
            var start = _machine.StartAsync();
            // The test waits until the engine is inside its start hook before stopping, so the
            // stop really meets a start in progress.
            await _engine.StartGate.Task;

            await _machine.StopAsync();

            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => start);
            Assert.IsType<StoppedState>(((IEngineStateMachine)_machine).CurrentState);
            // The cancellation is announced as a failed start before the machine ends in stopped.
            Assert.Contains(_sink.States, s => s is FailedToStartState f && f.Exception is OperationCanceledException);
        }

        [Fact]
        public async Task A_failed_stop_leaves_the_engine_unstable_until_it_is_destroyed()
        {
            await _machine.StartAsync();
            _engine.StopFailure = new InvalidOperationException("stuck");
            await Assert.ThrowsAsync<InvalidOperationException>(() => _machine.StopAsync());
            Assert.IsType<UnstableState>(((IEngineStateMachine)_machine).CurrentState);
            // An engine in the unstable state refuses a plain start.
            await Assert.ThrowsAsync<InvalidTransitionException>(() => _machine.StartAsync());

            _engine.StopFailure = null;
            await _machine.DestroyAsync(keepData: true);
            // A second destroy on an already destroyed engine does not reach the engine, which is
            // why the last step still shows the first destroy, the one that kept data.
            await _machine.DestroyAsync();

            Assert.IsType<DestroyedState>(((IEngineStateMachine)_machine).CurrentState);
            Assert.Equal("destroy keeping data", _engine.Steps.Last());
            // Unlike the unstable state, the destroyed state can be left by a start.
            await _machine.StartAsync();
            Assert.IsType<RunningState>(((IEngineStateMachine)_machine).CurrentState);
        }
    }
}
