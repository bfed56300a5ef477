/*
 * An HTTP pipeline handler that marks each request as accepting serialised exceptions and logs its
 * start and end with the same correlation ID prefix and the elapsed milliseconds. It then runs
 * each response interceptor in order; if one throws, the rest are skipped and the caller receives
 * that exception instead of the response.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;

namespace Docker.Core.Logging
{
    public class LoggingMessageHandler : DelegatingHandler
    {
        private readonly Logger _logger;
        private readonly string _className;
        private readonly ReadOnlyCollection<IResponseInterceptor> _interceptors;

        public LoggingMessageHandler(string className, params IResponseInterceptor[] interceptors)
        {
            _logger = new Logger(typeof(LoggingMessageHandler));
            _className = className;
            // ToList copies the params array, so later changes to the caller's array don't reach
            // the handler.
            _interceptors = interceptors.ToList().AsReadOnly();
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            // Added before sending, so that on failure the server replies with a serialised
            // exception.
            HttpExceptionHandler.AcceptException(request.Headers);
            LogRequest(request);
            var stopwatch = Stopwatch.StartNew();
            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);

            stopwatch.Stop();
            // Logged before the interceptors run, so responses that an interceptor turns into
            // exceptions are still logged.
            LogResponse(request, response, stopwatch.Elapsed);
            foreach (var interceptor in _interceptors) {
                await interceptor.InterceptResponseAsync(response).ConfigureAwait(continueOnCapturedContext: false);
            }
            return response;
        }

        private void LogRequest(HttpRequestMessage request)
        {
            if (request == null)
            {
                _logger.Error($"Null request"); // unlikely
            }
            else
            {
                // The first 8 characters of the correlation ID tie this line to the matching end
                // line.
                _logger.Info($@"[{request.GetCorrelationId().ToString().Substring(0, 8)}] <{_className} start> {(request.Method?.Method)} {(request.RequestUri)}");
            }
        }

        private void LogResponse(HttpRequestMessage request, HttpResponseMessage response, System.TimeSpan stopwatchElapsed)
        {
            // A line ends, for example, in "-> 404 NotFound (took 12ms)".
            _logger.Info($@"[{request?.GetCorrelationId().ToString().Substring(0,8)}] <{_className} end> {request?.Method?.Method} {request?.RequestUri} -> {(int)response.StatusCode} {response.StatusCode} (took { (int)stopwatchElapsed.TotalMilliseconds }ms)");
        }
    }
}
