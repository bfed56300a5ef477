using System;
using System.Collections.Generic;
using System.Threading;

namespace Docker.Core
{
    /// <summary>
    /// Hands each raised value to every registered handler, in registration order, and keeps the last
    /// one. The container gives one instance per value type.
    /// </summary>
    public class Mediator<T>
    {
        private readonly object _lock = new object();
        private readonly List<Action<T>> _handlers = new List<Action<T>>();
        private T _lastValue;

        public T LastValue
        {
            get
            {
                lock (_lock)
                {
                    return _lastValue;
                }
            }
        }

        public void Raise(T value)
        {
            Action<T>[] handlers;
            lock (_lock)
            {
                _lastValue = value;
                handlers = _handlers.ToArray();
            }
            foreach (var handler in handlers)
            {
                handler(value);
            }
        }

        public void Register(Action<T> handler)
        {
            lock (_lock)
            {
                _handlers.Add(handler);
            }
        }

        /// <summary>
        /// The handler is removed when the token is cancelled.
        /// </summary>
        public void Register(Action<T> handler, CancellationToken cancellationToken)
        {
            Register(handler);
            cancellationToken.Register(() =>
            {
                lock (_lock)
                {
                    _handlers.Remove(handler);
                }
            });
        }

        public AsyncEventStream<T> ToAsyncEventStream()
        {
            return new AsyncEventStream<T>(this);
        }
    }
}
