using System.Threading.Tasks;
using Docker.Core.Di;

namespace Docker.Core
{
    [ImplementedBy(typeof(DockerDaemonClient))]
    public interface IDockerDaemonClient
    {
        /// <summary>
        /// GETs the path from the engine API and returns the response body.
        /// </summary>
        Task<string> GetAsync(string path);
    }
}
