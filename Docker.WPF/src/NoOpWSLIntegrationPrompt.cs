using System.Threading.Tasks;
using Docker.ApiServices.UserPrompts;

namespace Docker.WPF
{
    /// <summary>
    /// Unattended runs show no toast, and a stopped integration is not restarted.
    /// </summary>
    public class NoOpWSLIntegrationPrompt : IWSLIntegrationPrompt
    {
        public void Show(IElectronWindows electronWindows)
        {
        }

        public void ShowWslDistroAbruptlyStopped()
        {
        }

        public Task<bool> ShowProxyShutdownToastAsync(int exitCode, string distroName)
        {
            return Task.FromResult(false);
        }
    }
}
