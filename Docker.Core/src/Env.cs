using Microsoft.VisualBasic.Devices;

namespace Docker.Core
{
    public static class Env
    {
        /// <summary>
        /// The most memory a VM can be given, in MiB: the host's physical memory.
        /// </summary>
        public static int GetMaxVMMemory()
        {
            return (int)(new ComputerInfo().TotalPhysicalMemory / (1024 * 1024));
        }
    }
}
