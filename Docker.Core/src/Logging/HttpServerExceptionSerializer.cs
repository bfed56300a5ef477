/*
 * A Web API exception handler that answers each unhandled exception with a 500 response. If the
 * request carried Accept-Exception, the body is the binary-serialised exception and the response
 * is tagged so the client interceptor can rebuild it; otherwise the body is a text message.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.ExceptionHandling;
using System.Web.Http.Results;

namespace Docker.Core.Logging
{
    public class HttpServerExceptionSerializer : IExceptionHandler
    {
        private readonly Logger _logger;

        public HttpServerExceptionSerializer()
        {
            _logger = new Logger(typeof(HttpServerExceptionSerializer));
        }

        public Task HandleAsync(ExceptionHandlerContext context, CancellationToken cancellationToken)
        {
            var response = new HttpResponseMessage
            {
                StatusCode = HttpStatusCode.InternalServerError
            };
            if (HttpExceptionHandler.HasException(context.Request.Headers)) {
                response.Content = HttpExceptionHandler.ToContent(context.Exception);
                HttpExceptionHandler.AcceptException(response.Headers);
            } else {
                string message;
                // A DockerException's message is sent as it is, without logging; any other
                // exception is logged in full and its message is sent with a prefix.
                if (context.Exception is DockerException) {
                    message = context.Exception.Message;
                } else {
                    _logger.Error($"Unhandled exception: {context.Exception}");
                    message = $"Unhandled exception: {context.Exception.Message}";
                }

                response.Content = new StringContent(message, Encoding.UTF8, "application/plain");
            }

            context.Result = new ResponseMessageResult(response);
            // The work is synchronous, so an already completed task meets the interface.
            return Task.FromResult(0);
        }
    }
}
