/*
 * Queries a local volume-contents API over the dockerVolumeContents named pipe and returns the raw
 * response body as a string, or throws a DockerException carrying the body on failure.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Threading.Tasks;
using System.Web.Http;
using HttpOverStream;
using Docker.Core.Features;
using Docker.Core.BackendAPI;
using Docker.Core.UpdateDownloader;
using Docker.Core.IPC;
using Docker.Core.Logging;
using Logger = Docker.Core.Logging.Logger;
using System.Net.Http;
using HttpOverStream.NamedPipe;
using Docker.Core.Di;

namespace Docker.Core
{
    [ImplementedBy(typeof(DockerVolumesClient))]
    public interface IDockerVolumesClient
    {
        Task<string> GetAsync(string path);
    }
    public class DockerVolumesClient : IDockerVolumesClient
    {
        public async Task<string> GetAsync(string path)
        {
            // A new pipe client is built on every call.
            var namedPipeClient = new NamedPipeHttpClientBuilder("dockerVolumeContents").Build();
            var response = await namedPipeClient.GetAsync(path);
            // The body is read before the status check so that a failed query's body text becomes
            // part of the exception message.
            var result = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode) {
                return result;
            }
            throw new DockerException("Docker volumes query failed: " + result);
        }
    }
}
