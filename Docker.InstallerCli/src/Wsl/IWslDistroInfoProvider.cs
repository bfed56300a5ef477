/*
 * Supplies the WSL distributions known on this machine.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Docker.InstallerCli.Wsl
{
    public interface IWslDistroInfoProvider
    {
        Task<IEnumerable<WslDistro>> GetAllWslDistrosAsync();
    }
}
