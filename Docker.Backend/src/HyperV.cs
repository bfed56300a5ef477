using System.Threading;
using System.Threading.Tasks;
using Docker.Core;

namespace Docker.Backend
{
    /// <summary>
    /// The VM as the backend API drives it from the user's settings: the data folder, CPUs, memory
    /// and disk size of the settings go to the core's Hyper-V manager, which does the work.
    /// </summary>
    public class HyperV : IHyperV
    {
        private readonly Core.HyperV.IHyperV _manager;

        public HyperV(Core.HyperV.IHyperV manager)
        {
            _manager = manager;
        }

        /// <summary>Throws when there is no hypervisor or its management service can't run.</summary>
        public void CheckHyperVState()
        {
            _manager.CheckHyperVState();
        }

        /// <summary>Configures the VM from these settings first, then starts it.</summary>
        public async Task StartAsync(Settings settings, CancellationToken cancellationToken)
        {
            await CreateOrConfigureAsync(settings);
            await _manager.StartAsync(cancellationToken);
        }

        public Task CreateOrConfigureAsync(Settings settings)
        {
            return _manager.CreateOrConfigureAsync(settings.DataFolder, settings.Cpus, settings.MemoryMiB, (int)settings.DiskSizeMiB);
        }

        public Task StopAsync()
        {
            return _manager.StopAsync();
        }

        public Task DestroyAsync(bool keepVolume, Settings settings)
        {
            return _manager.DestroyAsync(keepVolume, settings.DataFolder);
        }

        public string GetVMID()
        {
            return _manager.GetVMID();
        }
    }
}
