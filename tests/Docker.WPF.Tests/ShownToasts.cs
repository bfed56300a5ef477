/*
 * Collects everything written to Trace while it is registered. It registers itself when created
 * and removes itself when disposed, so it belongs in a using block around the code under test.
 * Writes and reads share a lock because toasts may be traced from other threads.
 */
using System.Diagnostics;
using System.Text;

namespace Docker.WPF.Tests
{
    /// <summary>
    /// The toasts shown while it listens: the notification stand-in writes each toast's texts to
    /// the trace.
    /// </summary>
    internal sealed class ShownToasts : TraceListener
    {
        /// <summary>
        /// Guarded by locking itself in every member.
        /// </summary>
        private readonly StringBuilder _text = new StringBuilder();

        public ShownToasts()
        {
            Trace.Listeners.Add(this);
        }

        public override void Write(string message)
        {
            lock (_text)
            {
                _text.Append(message);
            }
        }

        /// <summary>
        /// Going through Write keeps each line under the same lock.
        /// </summary>
        public override void WriteLine(string message) => Write(message + "\n");

        public override string ToString()
        {
            lock (_text)
            {
                return _text.ToString();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Removed before the base dispose so no further trace writes reach a disposed
            // listener.
            Trace.Listeners.Remove(this);
            base.Dispose(disposing);
        }
    }
}
