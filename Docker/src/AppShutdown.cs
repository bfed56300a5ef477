/*
 * Shuts the app down by starting the tray animation, closing every open WPF window and then
 * awaiting the engines' stop.
 */
using System.Linq;
using System.Threading.Tasks;
using Docker.ApiServices.StateMachines;
using Docker.Systray;
using Docker.WPF;

namespace Docker
{
    public class AppShutdown : IAppShutdown
    {
        private readonly Systray.Systray _systray;
        private readonly IEngines _engines;

        public AppShutdown(Systray.Systray systray, IEngines engines)
        {
            _systray = systray;
            _engines = engines;
        }

        public async Task ShutdownAsync()
        {
            // trigger the animation, as closing the settings make HyperV engine a lot slower.
            _systray.StartAnimation();
            // Windows are closed before the engine stop is awaited, so they go away while the
            // engines shut down.
            foreach (var window in System.Windows.Application.Current.Windows.OfType<System.Windows.Window>())
            {
                window.Close();
            }

            await _engines.StopAsync(true);
        }
    }
}
