/*
 * Shows the WSL integration prompt, a notice that a distro stopped abruptly, and a proxy shutdown
 * toast that returns a bool.
 */
using System.Threading.Tasks;
using Docker.Core.Di;

namespace Docker.ApiServices.UserPrompts
{
    public interface IWSLIntegrationPrompt
    {
        void Show(IElectronWindows electronWindows);

        void ShowWslDistroAbruptlyStopped();

        Task<bool> ShowProxyShutdownToastAsync(int exitCode, string distroName);
    }
}
