/*
 * Reads and writes the VM resource limits: CPU count, memory, swap, data folder and disk size. Get
 * pairs each value with its enterprise lock flag. The numeric limits also carry an allowed range,
 * and the disk size carries the space currently used, obtained from the disk path helper. Validate
 * compares a proposal with that snapshot. Set writes the five values in one save.
 */
using System;
using Docker.ApiServices.Services.Resources;
using Docker.Core;

namespace Docker.ApiServices.Services.SettingsServices
{
    public class ResourcesRepository : IResourcesRepository
    {
        private readonly IResourcesValidator _validator;
        private readonly ISettingsLoader _settingsLoader;
        private readonly IEnterpriseConfigurationFileLoader _enterpriseConfigurationFileLoader;
        private readonly IDiskPathHelper _diskPathHelper;

        public ResourcesRepository(IResourcesValidator validator, ISettingsLoader settingsLoader, IEnterpriseConfigurationFileLoader enterpriseConfigurationFileLoader, IDiskPathHelper diskPathHelper)
        {
            _validator = validator;
            _settingsLoader = settingsLoader;
            _enterpriseConfigurationFileLoader = enterpriseConfigurationFileLoader;
            _diskPathHelper = diskPathHelper;
        }

        public ValidationResult Validate(ResourcesSettingsResource settings)
        {
            return _validator.Validate(Get(), settings);
        }

        public LockResourcesSettingsResource Get()
        {
            var enterpriseSettings = _enterpriseConfigurationFileLoader.Get();
            var settings = _settingsLoader.Get();
            // The used size is returned in bytes and converted to MiB below.
            var diskSize = _diskPathHelper.GetDiskSize(settings);

            return new LockResourcesSettingsResource
            {
                Cpus = new LockRangeSetting<int>(settings.Cpus, enterpriseSettings?.LinuxVM?.Cpus?.IsLocked == true, 1, Environment.ProcessorCount),
                MemoryMiB = new LockRangeSetting<int>(settings.MemoryMiB, enterpriseSettings?.LinuxVM?.MemoryMiB?.IsLocked == true, 1024, Env.GetMaxVMMemory()),
                SwapMiB = new LockRangeSetting<int>(settings.SwapMiB, enterpriseSettings?.LinuxVM?.SwapMiB?.IsLocked == true, 512, 4096),
                DataFolder = new LockSetting<string>(settings.DataFolder, enterpriseSettings?.LinuxVM?.DataFolder?.IsLocked == true),
                DiskSizeMiB = new LockDiskSizeSettingsResource
                {
                    Value = settings.DiskSizeMiB,
                    Locked = enterpriseSettings?.LinuxVM?.DiskSizeMiB?.IsLocked == true,
                    Used = SystemService.BytesToMiB(diskSize)
                }
            };
        }

        public void Set(ResourcesSettingsResource settings)
        {
            // The values are written exactly as given. This method applies none of the ranges that
            // Get reports.
            _settingsLoader.SaveChanges(x =>
            {
                x.Cpus = settings.Cpus;
                x.MemoryMiB = settings.MemoryMiB;
                x.SwapMiB = settings.SwapMiB;
                x.DataFolder = settings.DataFolder;
                x.DiskSizeMiB = settings.DiskSizeMiB;
            });
        }
    }
}
