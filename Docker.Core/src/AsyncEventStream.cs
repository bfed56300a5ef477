/*
 * Turns callback events from a Mediator into a chain of entries that async readers can walk. Each
 * entry holds one value and a task that completes with the following entry when the next event
 * arrives. One lock guards both the pending completion source and the latest entry, so event
 * delivery and reads of Current don't interleave.
 */
using System.Threading.Tasks;

namespace Docker.Core {
    public struct AsyncEventEntry<T> {
        public T Value { get; }
        public Task<AsyncEventEntry<T>> Next { get; }

        public AsyncEventEntry(T value, Task<AsyncEventEntry<T>> next) {
            Value = value;
            Next = next;
        }
    }

    public class AsyncEventStream<T> {
        private readonly object _syncRoot = new object();
        private TaskCompletionSource<AsyncEventEntry<T>> _currentTCS;
        private AsyncEventEntry<T> _current;
        public AsyncEventEntry<T> Current {
            set {
                lock(_syncRoot) {
                    _current = value;
                }
            }
            get {
                lock(_syncRoot) {
                    return _current;
                }
            }
        }

        public AsyncEventStream(Mediator<T> mediator) {
            lock(_syncRoot) {
                // Registration happens inside the lock, so an event raised from another thread
                // during registration waits until _currentTCS and the first entry exist.
                mediator.Register(OnEvent);
                _currentTCS = new TaskCompletionSource<AsyncEventEntry<T>>();
                _current = new AsyncEventEntry<T>(mediator.LastValue, _currentTCS.Task);
            }
        }

        private void OnEvent(T ev) {
            lock(_syncRoot) {
                var newT = new TaskCompletionSource<AsyncEventEntry<T>>();
                _current = new AsyncEventEntry<T>(ev, newT.Task);
                // The old task is completed with the new entry before the source is swapped, so a
                // reader awaiting the previous Next receives this event and already holds the task
                // for the one after.
                _currentTCS.SetResult(_current);
                _currentTCS = newT;
            }
        }
    }
}
