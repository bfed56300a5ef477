/*
 * Contract for desktop-wide actions: reset, opening feedback, switching the daemon to a nullable
 * mode, and cleaning Hyper-V, WSL 2 and Windows containers data.
 */
using System.Threading.Tasks;
using Docker.Core;
using Docker.Core.Di;

namespace Docker.ApiServices.Services
{
    [ImplementedBy(typeof(DesktopService))]
    public interface IDesktopService
    {
        Task ResetAsync();
        void OpenFeedbackDialog();
        Task SwitchDaemonAsync(ContainerEngineMode? mode);
        Task CleanupAsync(bool hyperV, bool wSL2, bool windowsContainers);
    }

    public interface IFeedbackWindowOpener
    {
        void Open();
    }
}
