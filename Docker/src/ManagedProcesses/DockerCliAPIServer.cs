/*
 * Runs docker.exe serve on the dockerCliApi named pipe, but only outside enterprise editions;
 * Start and Stop both do nothing in enterprise, so the edition must read the same for both calls.
 */
using Docker.Core;

namespace Docker.ManagedProcesses
{
    public class DockerCliAPIServer : IDockerCliAPIServer
    {
        private readonly IEdition _edition;
        private readonly ManagedProcess _dockerCliServer = new ManagedProcess(typeof(DockerCliAPIServer), "docker.exe");

        public DockerCliAPIServer(IEdition edition)
        {
            _edition = edition;
        }

        public void Start()
        {
            if (!_edition.IsEnterprise())
            {
                _dockerCliServer.Start("serve --address npipe:////./pipe/dockerCliApi");
            }
        }

        public void Stop()
        {
            if (!_edition.IsEnterprise())
            {
                _dockerCliServer.Stop();
            }
        }
    }
}
