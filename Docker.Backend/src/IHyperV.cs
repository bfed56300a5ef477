/*
 * Contract for the VM lifecycle driven by HyperVController: checking Hyper-V state, creating or
 * reconfiguring the VM from settings, starting it with cancellation, stopping it, destroying it
 * with or without its disk, and reporting its ID.
 */
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Docker.Backend.Migration;
using Docker.Backend.Processes;
using Docker.Core;
using Docker.Core.Di;
using Docker.Core.Features;
using Docker.Core.Logging;
using Microsoft.Management.Infrastructure;
using SimCim.Core;
using SimCim.Root.StandardCimV2.Operations;
using SimCim.Root.Virtualization.V2;
using SimCim.Root.Virtualization.V2.Operations;
using CimInstance = Microsoft.Management.Infrastructure.CimInstance;
using CimMethodResult = SimCim.Core.CimMethodResult;

namespace Docker.Backend
{
    [ImplementedBy(typeof(HyperV))]
    public interface IHyperV
    {
        void CheckHyperVState();

        Task StartAsync(
            Settings settings,
            CancellationToken cancellationToken);

        Task CreateOrConfigureAsync(Settings settings);

        Task StopAsync();

        /// <summary>
        /// HyperVController passes the request's KeepDisk flag as keepVolume.
        /// </summary>
        Task DestroyAsync(bool keepVolume, Settings settings);

        string GetVMID();
    }
}
