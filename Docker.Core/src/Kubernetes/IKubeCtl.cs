/*
 * Declares kubectl context access: reading the current context and listing contexts are
 * asynchronous, while the availability check and SetContext are synchronous.
 */
using Docker.Core.Di;
using System.Threading.Tasks;

namespace Docker.Core.Kubernetes
{
    [ImplementedBy(typeof(UpdatedKubeCtl))]
    public interface IKubeCtl
    {
        Task<string> GetCurrentContext();

        bool IsAvailable();

        Task<string[]> ListContexts();

        void SetContext(string context);
    }
}
