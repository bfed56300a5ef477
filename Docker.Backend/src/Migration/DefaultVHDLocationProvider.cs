/*
 * Reads the Hyper-V default virtual hard disk folder from WMI, taking the first instance of the
 * virtual system management service settings; First throws when no instance is returned.
 */
using System.Linq;
using System.Management;

namespace Docker.Backend.Migration
{
    public class DefaultVHDLocationProvider: IDefaultVHDLocationProvider
    {
        public string GetDefaultVirtualHardDiskPath()
        {
            var scope = new ManagementScope("root/virtualization/v2");
            using (var sysMgmt = new ManagementClass("Msvm_VirtualSystemManagementServiceSettingData") { Scope = scope })
            {
                var settings = sysMgmt.GetInstances().OfType<ManagementObject>().First();
                return (string)settings.GetPropertyValue("DefaultVirtualHardDiskPath");
            }
        }
          
    }
}
