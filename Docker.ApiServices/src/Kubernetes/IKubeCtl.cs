/*
 * Contract over kubectl, implemented by UpdatedKubeCtl, for checking availability, listing
 * contexts and reading or setting the current context.
 */
using System.Threading.Tasks;
using Docker.Core.Di;

namespace Docker.ApiServices.Kubernetes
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
