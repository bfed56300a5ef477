/*
 * Turns an exception that escapes a Web API action into a logged error with stack trace and a 500
 * reply whose JSON body carries only the message text.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.ExceptionHandling;
using System.Web.Http.Results;
using Docker.Core;
using Newtonsoft.Json;

namespace Docker.HttpApi.Logging
{
	public class HttpExceptionLogger : IExceptionHandler
	{
		private readonly Logger _logger;

		public HttpExceptionLogger()
		{
			_logger = new Logger(typeof(HttpExceptionLogger));
		}

		public Task HandleAsync(ExceptionHandlerContext context, CancellationToken cancellationToken)
		{
			var message = "Unhandled exception: " + context.Exception.Message;
			_logger.Error(message + " " + context.Exception.StackTrace);
			var error = new HttpErrorResponse
			{
				Message = message,
			};
			// Assigning context.Result replaces the framework's default error reply, and the stack
			// trace goes only to the log.
			context.Result = new ResponseMessageResult(new HttpResponseMessage
			{
				Content = new StringContent(JsonConvert.SerializeObject(error), Encoding.UTF8, "application/json"),
				StatusCode = HttpStatusCode.InternalServerError
			});
			// All work is synchronous, so an already completed task is returned.
			return Task.FromResult(0);
		}
	}

	public class HttpErrorResponse
	{
		public string Message;
	}
}
