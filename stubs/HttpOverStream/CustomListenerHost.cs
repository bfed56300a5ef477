// Stand-in for the HttpOverStream library (HTTP/1.1 over named pipes), written from the callers:
// the listener host that serves an OWIN application over the connections of a pipe listener.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using HttpOverStream.NamedPipe;
using Microsoft.Owin;
using Microsoft.Owin.BuilderProperties;
using Owin;
using Owin.Builder;

namespace HttpOverStream.Server.Owin
{
    public sealed class CustomListenerHost : IDisposable
    {
        private readonly CancellationTokenSource _stopping;
        private readonly Func<IOwinContext, Task> _app;
        private readonly NamedPipeListener _listener;

        private CustomListenerHost(Func<IOwinContext, Task> app, NamedPipeListener listener, CancellationTokenSource stopping)
        {
            _app = app;
            _listener = listener;
            _stopping = stopping;
        }

        /// <summary>
        /// Builds the application with the startup action and serves it on the listener until the
        /// returned host is disposed. Each connection may carry several requests, one after another.
        /// </summary>
        public static IDisposable Start(Action<IAppBuilder> startup, NamedPipeListener listener)
        {
            var stopping = new CancellationTokenSource();
            var builder = new AppBuilder();
            builder.Properties[AppProperties.OnAppDisposingKey] = stopping.Token;
            startup(builder);
            var host = new CustomListenerHost(builder.Build(), listener, stopping);
            listener.StartAsync(host.ServeConnectionAsync, stopping.Token);
            return host;
        }

        public void Dispose()
        {
            _stopping.Cancel();
        }

        private async Task ServeConnectionAsync(Stream connection)
        {
            var reader = new HttpMessageReader(connection);
            while (!_stopping.IsCancellationRequested)
            {
                var requestLine = await reader.ReadLineAsync().ConfigureAwait(false);
                if (requestLine == null)
                {
                    return;
                }
                if (requestLine.Length == 0)
                {
                    continue;
                }
                var parts = requestLine.Split(' ');
                if (parts.Length != 3 || !parts[2].StartsWith("HTTP/", StringComparison.Ordinal))
                {
                    await WriteResponseAsync(connection, new OwinResponse { StatusCode = 400 }, "Malformed request line").ConfigureAwait(false);
                    return;
                }
                var headers = await reader.ReadHeadersAsync().ConfigureAwait(false);
                if (string.Equals(HttpMessageReader.GetHeader(headers, "Expect"), "100-continue", StringComparison.OrdinalIgnoreCase))
                {
                    await HttpMessageWriter.WriteAsync(connection, "HTTP/1.1 100 Continue", new KeyValuePair<string, IEnumerable<string>>[0], null, _stopping.Token).ConfigureAwait(false);
                }
                var body = await reader.ReadBodyAsync(headers, false).ConfigureAwait(false);

                var target = parts[1];
                var query = target.IndexOf('?');
                var request = new OwinRequest
                {
                    Method = parts[0],
                    Path = query < 0 ? target : target.Substring(0, query),
                    QueryString = query < 0 ? "" : target.Substring(query),
                    Body = new MemoryStream(body, false),
                    User = _listener.GetClientPrincipal(connection),
                };
                foreach (var group in headers.GroupBy(h => h.Key, StringComparer.OrdinalIgnoreCase))
                {
                    request.Headers[group.Key] = group.Select(h => h.Value).ToArray();
                }

                // The caller going away while its request runs cancels the call.
                using (var callCancelled = CancellationTokenSource.CreateLinkedTokenSource(_stopping.Token))
                {
                    request.CallCancelled = callCancelled.Token;
                    reader.ReadAheadAsync().ContinueWith(read =>
                    {
                        if (read.IsFaulted || read.IsCanceled || read.Result == 0)
                        {
                            try { callCancelled.Cancel(); } catch (ObjectDisposedException) { }
                        }
                    }, TaskContinuationOptions.ExecuteSynchronously);

                    var response = new OwinResponse();
                    string error = null;
                    try
                    {
                        await _app(new OwinContext(request, response)).ConfigureAwait(false);
                    }
                    catch (Exception) when (callCancelled.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (Exception e)
                    {
                        _listener.Logger?.LogError($"{request.Method} {request.Path} failed: {e}");
                        response = new OwinResponse { StatusCode = 500 };
                        error = e.Message;
                    }
                    if (callCancelled.IsCancellationRequested)
                    {
                        return;
                    }
                    await WriteResponseAsync(connection, response, error, request.Method == "HEAD").ConfigureAwait(false);
                }
            }
        }

        private async Task WriteResponseAsync(Stream connection, OwinResponse response, string error, bool headOnly = false)
        {
            byte[] body;
            if (error != null)
            {
                body = Encoding.UTF8.GetBytes(error);
                response.Headers["Content-Type"] = new[] { "text/plain; charset=utf-8" };
            }
            else
            {
                body = ((MemoryStream)response.Body).ToArray();
            }
            var reason = response.ReasonPhrase ?? Regex.Replace(((HttpStatusCode)response.StatusCode).ToString(), "(?<=[a-z])(?=[A-Z])", " ");
            var headers = response.Headers
                .Where(h => !NamedPipeHttpMessageHandler.IsFramingHeader(h.Key))
                .Select(h => new KeyValuePair<string, IEnumerable<string>>(h.Key, h.Value))
                .ToList();
            headers.Add(new KeyValuePair<string, IEnumerable<string>>("Content-Length", new[] { body.Length.ToString(CultureInfo.InvariantCulture) }));
            var startLine = string.Format(CultureInfo.InvariantCulture, "HTTP/1.1 {0} {1}", response.StatusCode, reason);
            await HttpMessageWriter.WriteAsync(connection, startLine, headers, headOnly ? null : body, _stopping.Token).ConfigureAwait(false);
        }
    }
}
