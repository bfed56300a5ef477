/*
 * Sits in an HttpClient handler chain and logs each request twice: a start line before forwarding
 * it, and an end line with status and elapsed milliseconds after. Both lines carry the first eight
 * characters of the correlation id plus the given class name, so a start can be paired with its
 * end.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using Docker.Core.Logging;
using System;

namespace Docker.Core.Logging
{
    public class APIRequestLogger : DelegatingHandler
    {
        private readonly Logger _logger;
        private readonly string _className;

        public APIRequestLogger(string className)
        {
            _logger = new Logger(typeof(APIRequestLogger));
            _className = className;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
                                                               CancellationToken cancellationToken)
        {

            LogRequest(request);
            Stopwatch stopwatch = Stopwatch.StartNew();

            // If the inner handler throws, the exception propagates and no end line is written.
            var response = await base.SendAsync(request, cancellationToken);

            stopwatch.Stop();
            LogResponse(request, response, stopwatch.Elapsed);

            return response;
        }

        private void LogRequest(HttpRequestMessage request)
        {
            if (request == null)
            {
                _logger.Error("Null request");
                // A null request is only reported here; it is still passed on to the inner
                // handler.
                return;
            }

            _logger.Info(
                $"[{request.GetCorrelationId().ToString().Substring(0, 8)}] <{_className} start> {request.Method?.Method} {request.RequestUri}"
            );
        }

        private void LogResponse(HttpRequestMessage request, HttpResponseMessage response, TimeSpan stopwatchElapsed)
        {
            // For a 404 that takes 152.9 ms, the line ends "-> 404 NotFound (took 152ms)", because
            // the int cast truncates the milliseconds.
            _logger.Info(
                $"[{request?.GetCorrelationId().ToString().Substring(0, 8)}] <{_className} end> {request?.Method?.Method} {request?.RequestUri} -> {(int)response.StatusCode} {response.StatusCode} (took {(int)stopwatchElapsed.TotalMilliseconds}ms)"
            );
        }
    }
}
