/*
 * Sets access rules on a disk file for the given VM ID.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using Docker.Core.Di;

namespace Docker.Backend
{
    [ImplementedBy(typeof(VHDACLManager))]
    public interface IVHDACLManager
    {
        void SetVHDACLs(string path, string vmID);
    }
}
