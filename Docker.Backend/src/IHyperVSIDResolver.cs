/*
 * Returns the security identity for a VM, given its ID.
 */
using Docker.Core.Di;

namespace Docker.Backend
{
    [ImplementedBy(typeof(HyperVSIDResolver))]
    public interface IHyperVSIDResolver
    {
        System.Security.Principal.IdentityReference GetVMIdentity(string vmID);
    }
}
