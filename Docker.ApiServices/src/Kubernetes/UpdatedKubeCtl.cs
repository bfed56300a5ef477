using System.Linq;
using System.Threading.Tasks;

namespace Docker.ApiServices.Kubernetes
{
    /// <summary>
    /// UpdatedKubeCtl updates the behavior of handling Kubernetes Contexts
    /// with different targets for Swarm+Kubernetes and Kubernetes-only modes.
    /// </summary>
    public class UpdatedKubeCtl : IKubeCtl
    {
        /// <summary>
        /// Wraps kubectl so the two context names Docker Desktop may produce appear as one.
        /// </summary>
        public IKubeCtl _underlying;

        public UpdatedKubeCtl(Docker.ApiServices.Kubernetes.KubeCtl underlying)
        {
            _underlying = underlying;
        }

        public async Task<string> GetCurrentContext()
        {
            var current = await _underlying.GetCurrentContext();
            string[] contexts;
            // "docker-for-desktop" is reported as "docker-desktop" only when that second context
            // exists too.
            if (current.Equals("docker-for-desktop")) {
                contexts = await _underlying.ListContexts();
                // Mac: We do not know what modus docker is running in, if docker-desktop exists, it runs in
                // K8S-only mode. docker-for-desktop has been renamed to docker-desktop in this mode.
                if (contexts.Any(context => context.Equals("docker-desktop"))) {
                    return await Task.Run(() => "docker-desktop");
                }
            }

            return await Task.Run(() => current);
        }

        public bool IsAvailable()
        {
            return _underlying.IsAvailable();
        }

        /// <summary>
        /// When "docker-desktop" is present, "docker-for-desktop" is hidden so the same target is
        /// not listed twice.
        /// </summary>
        public async Task<string[]> ListContexts()
        {
            var contexts = await _underlying.ListContexts();

            // Mac: We want to hide the Kubernetes-only target of k8s+swarm.
            if (contexts.Any(context => context.Equals("docker-desktop"))) {
                return await Task.Run(() => contexts
                    .Where(context => !context.Equals("docker-for-desktop"))
                    .ToArray());
            }

            return await Task.Run(() => contexts);
        }

        public void SetContext(string context)
        {
            _underlying.SetContext(context);
        }
    }
}
