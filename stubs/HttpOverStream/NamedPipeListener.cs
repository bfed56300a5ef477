// Stand-in for the HttpOverStream library (HTTP/1.1 over named pipes), written from the callers:
// the listener that accepts connections on a named pipe for the listener host.
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using HttpOverStream.Logging;

namespace HttpOverStream.NamedPipe
{
    public class NamedPipeListener
    {
        private readonly string _pipeName;
        private readonly PipeSecurity _pipeSecurity;

        public NamedPipeListener(string pipeName)
            : this(pipeName, null, null)
        {
        }

        /// <summary>With a pipe security, every instance of the pipe is created with it.</summary>
        public NamedPipeListener(string pipeName, ILoggerHttpOverStream logger, PipeSecurity pipeSecurity)
        {
            _pipeName = pipeName;
            Logger = logger;
            _pipeSecurity = pipeSecurity;
        }

        public ILoggerHttpOverStream Logger { get; }

        /// <summary>
        /// Creates the first pipe instance at once, so that a pipe that can't be made fails here,
        /// then accepts connections until the token is cancelled, each handed to onConnection
        /// on the thread pool while the next instance waits. The connection's stream is disposed
        /// once onConnection ends.
        /// </summary>
        public Task StartAsync(Func<Stream, Task> onConnection, CancellationToken cancellationToken)
        {
            var first = CreatePipe();
            return Task.Run(() => AcceptLoopAsync(first, onConnection, cancellationToken));
        }

        private async Task AcceptLoopAsync(NamedPipeServerStream pipe, Func<Stream, Task> onConnection, CancellationToken cancellationToken)
        {
            while (true)
            {
                try
                {
                    using (cancellationToken.Register(pipe.Dispose))
                    {
                        await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                    }
                }
                catch (Exception e)
                {
                    pipe.Dispose();
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }
                    Logger?.LogError($"Accepting a connection on pipe {_pipeName} failed: {e.Message}");
                    await Task.Delay(100).ConfigureAwait(false);
                    pipe = CreatePipe();
                    continue;
                }

                var connected = pipe;
                Task.Run(() => ServeAsync(connected, onConnection));
                pipe = CreatePipe();
            }
        }

        private async Task ServeAsync(NamedPipeServerStream pipe, Func<Stream, Task> onConnection)
        {
            try
            {
                await onConnection(pipe).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger?.LogWarning($"A connection on pipe {_pipeName} ended with an error: {e.Message}");
            }
            finally
            {
                pipe.Dispose();
            }
        }

        private NamedPipeServerStream CreatePipe()
        {
            return _pipeSecurity == null
                ? new NamedPipeServerStream(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous)
                : new NamedPipeServerStream(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, _pipeSecurity);
        }

        /// <summary>
        /// The identity of the process at the other end of a connection, as the pipe lets the
        /// server act as its client; null when that can't be had.
        /// </summary>
        public IPrincipal GetClientPrincipal(Stream connection)
        {
            if (!(connection is NamedPipeServerStream pipe))
            {
                return null;
            }
            try
            {
                WindowsIdentity identity = null;
                pipe.RunAsClient(() => identity = WindowsIdentity.GetCurrent());
                return identity == null ? null : new WindowsPrincipal(identity);
            }
            catch (Exception e)
            {
                Logger?.LogVerbose($"No client identity on pipe {_pipeName}: {e.Message}");
                return null;
            }
        }
    }
}
