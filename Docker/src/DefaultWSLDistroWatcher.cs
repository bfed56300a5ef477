/*
 * Start hands the Lxss registry key path to RegistryWatcher with a callback that raises a new
 * DefaultWSLDistroChanged event through the mediator whenever a change is reported.
 */
using Docker.Core;

namespace Docker
{
    public class DefaultWSLDistroWatcher
    {
        private readonly Mediator<DefaultWSLDistroChanged> _defaultDistroChangedMediator;

        public DefaultWSLDistroWatcher(Mediator<DefaultWSLDistroChanged> defaultDistroChangedMediator)
        {
            _defaultDistroChangedMediator = defaultDistroChangedMediator;
        }

        public void Start()
        {
            RegistryWatcher.HandleRegistryKeyChange(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Lxss",
                () => _defaultDistroChangedMediator.Raise(new DefaultWSLDistroChanged()));
        }
    }
}
