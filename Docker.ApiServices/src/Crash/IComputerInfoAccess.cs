/*
 * Contract for reading computer system information, implemented by WmiComputerInfoAccess.
 */
using Docker.Core.Di;

namespace Docker.ApiServices.Crash
{
    [ImplementedBy(typeof(WmiComputerInfoAccess))]
    public interface IComputerInfoAccess
    {
        ComputerSystemInfo GetComputerSystemInfo();
    }
}
