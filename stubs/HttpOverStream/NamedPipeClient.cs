// Stand-in for the HttpOverStream library (HTTP/1.1 over named pipes), written from the callers:
// the client side, an HttpClient whose requests travel over a named pipe, one connection each.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using HttpOverStream.Logging;

namespace HttpOverStream.NamedPipe
{
    public class NamedPipeHttpClientBuilder
    {
        private readonly string _pipeName;
        private readonly List<DelegatingHandler> _delegatingHandlers = new List<DelegatingHandler>();
        private ILoggerHttpOverStream _logger;
        private TimeSpan _connectionTimeout = TimeSpan.FromSeconds(1);

        public NamedPipeHttpClientBuilder(string pipeName)
        {
            _pipeName = pipeName;
        }

        public NamedPipeHttpClientBuilder WithLogger(ILoggerHttpOverStream logger)
        {
            _logger = logger;
            return this;
        }

        /// <summary>Adds a handler around the pipe; the first one added is the outermost.</summary>
        public NamedPipeHttpClientBuilder WithDelegatingHandler(DelegatingHandler handler)
        {
            _delegatingHandlers.Add(handler);
            return this;
        }

        /// <summary>How long to wait for the pipe to accept a connection (1 second unless set).</summary>
        public NamedPipeHttpClientBuilder WithNamedPipeConnectionTimeout(TimeSpan timeout)
        {
            _connectionTimeout = timeout;
            return this;
        }

        /// <summary>
        /// The client has a placeholder base address, so callers may give relative paths; the host
        /// part never leaves this machine.
        /// </summary>
        public HttpClient Build()
        {
            HttpMessageHandler handler = new NamedPipeHttpMessageHandler(_pipeName, _connectionTimeout, _logger);
            for (var i = _delegatingHandlers.Count - 1; i >= 0; i--)
            {
                _delegatingHandlers[i].InnerHandler = handler;
                handler = _delegatingHandlers[i];
            }
            return new HttpClient(handler) { BaseAddress = new Uri("http://localhost/") };
        }
    }

    /// <summary>Sends each request over a new connection to the pipe and reads the whole response.</summary>
    public class NamedPipeHttpMessageHandler : HttpMessageHandler
    {
        private readonly string _pipeName;
        private readonly TimeSpan _connectionTimeout;
        private readonly ILoggerHttpOverStream _logger;

        public NamedPipeHttpMessageHandler(string pipeName, TimeSpan connectionTimeout, ILoggerHttpOverStream logger)
        {
            _pipeName = pipeName;
            _connectionTimeout = connectionTimeout;
            _logger = logger;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var body = request.Content == null ? new byte[0] : await request.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            var headers = request.Headers.Where(h => !IsFramingHeader(h.Key)).ToList();
            if (request.Content != null)
            {
                headers.AddRange(request.Content.Headers.Where(h => !IsFramingHeader(h.Key)));
            }
            if (request.Headers.Host == null)
            {
                headers.Insert(0, Header("Host", request.RequestUri.Authority));
            }
            if (body.Length > 0 || request.Content != null || request.Method == HttpMethod.Post || request.Method == HttpMethod.Put)
            {
                headers.Add(Header("Content-Length", body.Length.ToString(CultureInfo.InvariantCulture)));
            }
            headers.Add(Header("Connection", "close"));

            _logger?.LogVerbose($"{request.Method} {request.RequestUri} over pipe {_pipeName}");
            using (var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
            {
                try
                {
                    // Connects on the calling thread: Mono's ConnectAsync connects on a pool thread, and a
                    // request still connecting when a test host unloaded its AppDomain never completed,
                    // which held the unload for good.
                    cancellationToken.ThrowIfCancellationRequested();
                    pipe.Connect((int)Math.Min(int.MaxValue, _connectionTimeout.TotalMilliseconds));
                    using (cancellationToken.Register(pipe.Dispose))
                    {
                        var startLine = $"{request.Method.Method} {request.RequestUri.PathAndQuery} HTTP/1.1";
                        await HttpMessageWriter.WriteAsync(pipe, startLine, headers, body, cancellationToken).ConfigureAwait(false);
                        return await ReadResponseAsync(new HttpMessageReader(pipe), request).ConfigureAwait(false);
                    }
                }
                catch (Exception e) when (cancellationToken.IsCancellationRequested && !(e is OperationCanceledException))
                {
                    throw new OperationCanceledException(cancellationToken);
                }
                catch (Exception e) when (!(e is OperationCanceledException))
                {
                    _logger?.LogError($"{request.Method} {request.RequestUri} over pipe {_pipeName} failed: {e.Message}");
                    throw;
                }
            }
        }

        private static async Task<HttpResponseMessage> ReadResponseAsync(HttpMessageReader reader, HttpRequestMessage request)
        {
            while (true)
            {
                var statusLine = await reader.ReadLineAsync().ConfigureAwait(false) ?? throw new IOException("The pipe closed before a response came");
                var parts = statusLine.Split(new[] { ' ' }, 3);
                if (parts.Length < 2 || !parts[0].StartsWith("HTTP/", StringComparison.Ordinal) || !int.TryParse(parts[1], out var status))
                {
                    throw new InvalidDataException("Malformed HTTP status line: " + statusLine);
                }
                var headers = await reader.ReadHeadersAsync().ConfigureAwait(false);
                if (status >= 100 && status < 200)
                {
                    continue;
                }
                var hasBody = request.Method != HttpMethod.Head && status != 204 && status != 304;
                var body = hasBody ? await reader.ReadBodyAsync(headers, true).ConfigureAwait(false) : new byte[0];
                var response = new HttpResponseMessage((HttpStatusCode)status)
                {
                    ReasonPhrase = parts.Length > 2 ? parts[2] : null,
                    RequestMessage = request,
                    Content = new ByteArrayContent(body),
                };
                foreach (var header in headers.Where(h => !IsFramingHeader(h.Key)))
                {
                    if (!response.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    {
                        response.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                return response;
            }
        }

        /// <summary>Headers that belong to one connection's framing, which this side writes itself.</summary>
        internal static bool IsFramingHeader(string name)
        {
            return string.Equals(name, "Content-Length", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Transfer-Encoding", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Connection", StringComparison.OrdinalIgnoreCase);
        }

        private static KeyValuePair<string, IEnumerable<string>> Header(string name, string value)
        {
            return new KeyValuePair<string, IEnumerable<string>>(name, new[] { value });
        }
    }
}
