/*
 * Adds JSON helpers to HttpClient: a GET, or a POST of a JSON body, whose response body is parsed
 * into T by Json.NET. Both send the request and pass the response to ParseResponseBodyAsJsonAsync,
 * which throws HttpBadResponseException carrying the body text and status code for any non-success
 * status. Each await uses ConfigureAwait(false), so continuations do not resume on the caller's
 * synchronization context.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Docker.Core
{
    public static class HttpClientExtensions
    {
        public static async Task<T> GetJsonAsync<T>(this HttpClient httpClient, string uri, CancellationToken cancellationToken = default)
        {
            var response = await httpClient.GetAsync(uri, cancellationToken).ConfigureAwait(false);
            return await ParseResponseBodyAsJsonAsync<T>(response).ConfigureAwait(false);
        }

        public static async Task<T> PostJsonWithJsonResponseAsync<T>(this HttpClient httpClient, string uri, object content, CancellationToken cancellationToken = default)
        {
            var response = await httpClient.PostAsJsonAsync(uri, content, cancellationToken).ConfigureAwait(false);
            return await ParseResponseBodyAsJsonAsync<T>(response).ConfigureAwait(false);
        }

        private static async Task<T> ParseResponseBodyAsJsonAsync<T>(HttpResponseMessage response)
        {
            // The body is read before the status check so a failed call can report the server's
            // text.
            var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var text = await StreamToStringAsync(stream).ConfigureAwait(false);
                throw new HttpBadResponseException(text, response.StatusCode);
            }
            else
            {
                return DeserializeJsonFromStream<T>(stream);
            }
        }

        private static T DeserializeJsonFromStream<T>(Stream stream)
        {
            // A null or unreadable stream gives default(T), e.g. null for a class and 0 for int.
            if (stream == null || !stream.CanRead)
            {
                return default;
            }

            using StreamReader sr = new StreamReader(stream, Encoding.UTF8);
            using JsonTextReader jsonTextReader = new JsonTextReader(sr);
            JsonSerializer serializer = new JsonSerializer();

            // Disposing the reader chain on return also disposes the response stream.
            return serializer.Deserialize<T>(jsonTextReader);
        }

        private static async Task<string> StreamToStringAsync(Stream stream)
        {
            // With no stream the resulting exception message is null.
            if (stream == null)
            {
                return null;
            }

            using StreamReader sr = new StreamReader(stream, Encoding.UTF8);
            return await sr.ReadToEndAsync().ConfigureAwait(false);
        }
    }

    public class HttpBadResponseException : Exception
    {
        public HttpStatusCode StatusCode { get; }

        /// <summary>The stack trace the server reported, when it sent one.</summary>
        public string OriginalStackTrace { get; set; }

        public HttpBadResponseException(string message, HttpStatusCode statusCode)
            : base(message)
        {
            StatusCode = statusCode;
        }

        /// <summary>
        /// Same as the other constructor but also records the causing exception as InnerException.
        /// </summary>
        public HttpBadResponseException(string message, HttpStatusCode statusCode, Exception innerException)
            : base(message, innerException)
        {
            StatusCode = statusCode;
        }
    }
}
