using Docker.Core.Logging;

namespace Docker.Core.IPC
{
    /// <summary>
    /// Message handler of the clients of this product's own servers: logs each request with the
    /// client and server names, and turns an error response into an HttpBadResponseException
    /// carrying the server's message and stack trace.
    /// </summary>
    public class Client : LoggingMessageHandler
    {
        public Client(string className, string serverName)
            : base($"{className} -> {serverName}", new ClientExceptionInterceptor())
        {
        }
    }
}
