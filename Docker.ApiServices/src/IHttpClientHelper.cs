/*
 * Contract for HTTP calls that return a typed HttpResult, either by sending a body as JSON or by
 * reading a GET response.
 */
using System.Threading.Tasks;
using Docker.Core;
using Docker.Core.Di;

namespace Docker.ApiServices
{
    [ImplementedBy(typeof(HttpClientHelper))]
    public interface IHttpClientHelper
    {
        void RegisterCredential(Credential credential);
        Task<HttpResult<T>> DoJsonRequestAsync<T>(string url, object body);
        Task<HttpResult<T>> GetAndReadAsync<T>(string url);
    }
}
