/*
 * Turns unsuccessful HTTP responses into HttpBadResponseException before callers see them.
 * Successful responses pass through untouched. A 500 with a JSON body is read as a structured
 * error carrying a message and a server stack trace. Every other failure uses the raw body text,
 * or a fixed note when there is no body.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Docker.Core.Backend;
using Docker.Core.Logging;
using System.Net.Http;

namespace Docker.Core.Logging
{
    public class ClientExceptionInterceptor : IResponseInterceptor
    {
        public async ValueTask InterceptResponseAsync(System.Net.Http.HttpResponseMessage response)
        {
            if (IsRichException(response))
            {
                HttpErrorResponse richException;

                try
                {
                    // Deserializes the JSON body into Message and StackTrace. If this fails, the
                    // catch below rereads the body as plain text so the error still carries some
                    // content.
                    richException = await response.Content.ReadAsAsync<HttpErrorResponse>().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Read content can failed if the content is already read. Just read string content instead then.
                    string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    throw new HttpBadResponseException(content, response.StatusCode);
                }

                throw new HttpBadResponseException(richException.Message, response.StatusCode)
                {
                    OriginalStackTrace = richException.StackTrace
                };
            }

            // Also reached by rich 500 responses only in the sense that those already threw above.
            // For example, a 404 with a JSON body lands here and its body is used as raw text.
            if (!response.IsSuccessStatusCode)
            {
                // A missing Content-Length counts as zero, so a body without that header gives "no
                // response content".
                if ((response?.Content?.Headers?.ContentLength ?? 0) > 0)
                {
                    string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    throw new HttpBadResponseException(content, response.StatusCode);
                }
                throw new HttpBadResponseException("no response content", response.StatusCode);
            }
        }

        private static bool IsRichException(System.Net.Http.HttpResponseMessage response)
        {
            if (response.StatusCode == HttpStatusCode.InternalServerError)
            {
                // Only a 500 whose media type is exactly application/json counts as rich.
                return (response?.Content?.Headers?.ContentType?.MediaType == "application/json");
            }
            return false;
        }
    }

    public class HttpErrorResponse
    {
        public string Message;
        public string StackTrace;
    }
}
