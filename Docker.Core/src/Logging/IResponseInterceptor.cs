using System.Net.Http;
using System.Threading.Tasks;

namespace Docker.Core.Logging
{
    public interface IResponseInterceptor
    {
        ValueTask InterceptResponseAsync(HttpResponseMessage response);
    }
}
