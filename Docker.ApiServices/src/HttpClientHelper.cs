/*
 * Wraps one HttpClient for JSON calls and turns every outcome into an HttpResult instead of
 * throwing. Both request methods pass a send delegate to SendAsync. When no response arrives,
 * SendAsync returns a result with no status. Otherwise it reads the body, derives an error from
 * the status, and tries to parse the body as T whatever the status. A credential registered once
 * is sent on every later request from this instance.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Docker.ApiServices.Registries;
using Docker.Core;
using Newtonsoft.Json;

namespace Docker.ApiServices
{
    /// <summary>
    /// JSON calls to the hub with the registered bearer token. A body is read whatever the status,
    /// since error answers carry a "detail" too.
    /// </summary>
    public class HttpClientHelper : IHttpClientHelper
    {
        /// <summary>
        /// Shared by all calls of this instance, so the authorization header that
        /// RegisterCredential sets applies to every request made afterwards.
        /// </summary>
        private readonly HttpClient _client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public void RegisterCredential(Credential credential)
        {
            _client.DefaultRequestHeaders.Authorization = credential.AsAuthenticationHeader();
        }

        public Task<HttpResult<T>> DoJsonRequestAsync<T>(string url, object body)
        {
            return SendAsync<T>(() => _client.PostAsJsonAsync(url, body));
        }

        public Task<HttpResult<T>> GetAndReadAsync<T>(string url)
        {
            return SendAsync<T>(() => _client.GetAsync(url));
        }

        private static async Task<HttpResult<T>> SendAsync<T>(Func<Task<HttpResponseMessage>> send)
        {
            HttpResponseMessage response;
            try
            {
                response = await send().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // No response arrived, for example after a connection failure or timeout: the
                // status stays null and the innermost exception's message becomes the error.
                return new HttpResult<T>(default, null, new HttpError(e.GetBaseException().Message));
            }

            using (response)
            {
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A 404 answer, for example, gives the error "404 Not Found" while its body may
                // still parse into Value.
                var error = response.IsSuccessStatusCode ? null : new HttpError($"{(int)response.StatusCode} {response.ReasonPhrase}");
                try
                {
                    return new HttpResult<T>(JsonConvert.DeserializeObject<T>(content), response.StatusCode, error);
                }
                catch (JsonException e)
                {
                    // An unparsable body keeps the status error when there is one; only a success
                    // answer with bad JSON reports the parse message.
                    return new HttpResult<T>(default, response.StatusCode, error ?? new HttpError("Invalid response: " + e.Message));
                }
            }
        }
    }

    /// <summary>
    /// One HTTP call's outcome: the parsed body (default when there is none), the status (null when
    /// no answer came), and the error (null on success).
    /// </summary>
    public class HttpResult<T>
    {
        public HttpResult(T value, HttpStatusCode? status, HttpError error)
        {
            Value = value;
            Status = status;
            Error = error;
        }

        public T Value { get; }
        public HttpStatusCode? Status { get; }
        public HttpError Error { get; }
    }

    public class HttpError
    {
        private readonly string _description;

        public HttpError(string description)
        {
            _description = description;
        }

        public string Description() => _description;
    }

    public static class HttpStatusCodeExtensions
    {
        /// <summary>
        /// Unlike an HttpError built from a response, this uses the enum name, e.g. "404 NotFound".
        /// </summary>
        public static string Description(this HttpStatusCode status) => $"{(int)status} {status}";
    }
}
