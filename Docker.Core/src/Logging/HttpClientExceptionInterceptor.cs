/*
 * Turns every non-success HTTP response into an HttpBadResponseException. If the response has the
 * Accept-Exception header, the serialised exception in its body is rebuilt and wrapped; otherwise
 * the body text, or "no response content", becomes the message.
 */
using System;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace Docker.Core.Logging
{
    public class HttpClientExceptionInterceptor : IResponseInterceptor
    {
        public async ValueTask InterceptResponseAsync(HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode) return;
            // An unknown (null) length counts as no content, because null > 0 is false.
            if (response.Content?.Headers?.ContentLength > 0) {
                if (HttpExceptionHandler.HasException(response.Headers)) {
                    var ex = await HttpExceptionHandler.FromContentAsync(response.Content);
                    throw new HttpBadResponseException(ex.Message, response.StatusCode, ex);
                } else {
                    var body = await response.Content.ReadAsStringAsync();
                    throw new HttpBadResponseException(body, response.StatusCode);
                }
            } else
                throw new HttpBadResponseException("no response content", response.StatusCode);
        }
    }
}
