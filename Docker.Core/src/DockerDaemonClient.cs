/*
 * Sends HTTP GET requests to the Docker engine over the docker_engine named pipe and returns the
 * body on success.
 */
using HttpOverStream.NamedPipe;
using System.Net.Http;
using System.Threading.Tasks;

namespace Docker.Core {
  public class DockerDaemonClient : IDockerDaemonClient {
    public async Task<string> GetAsync(string path) {
      var client = new NamedPipeHttpClientBuilder("docker_engine").Build();

      var response = await client.GetAsync(path);
      var payload = await response.Content.ReadAsStringAsync();

      // The body is read before the status check, so a failure raises DockerException carrying the
      // daemon's response as detail.
      if(response.IsSuccessStatusCode) {
        return payload;
      }

      throw new DockerException($"Docker daemon query failed: {payload}");
    }
  }
}
