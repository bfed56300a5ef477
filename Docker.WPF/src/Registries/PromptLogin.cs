using System.Threading.Tasks;
using System.Windows;
using Docker.ApiServices.Registries;
using Docker.ApiServices.UserPrompts;

namespace Docker.WPF.Registries
{
    /// <summary>
    /// Shows the sign-in window on the UI thread; the task completes when the window is closed.
    /// </summary>
    public class PromptLogin : IPromptLogin
    {
        private readonly IRegistry _registry;
        private readonly IUsernameValidator _usernameValidator;

        public PromptLogin(IRegistry registry, IUsernameValidator usernameValidator)
        {
            _registry = registry;
            _usernameValidator = usernameValidator;
        }

        public Task OpenAsync()
        {
            return Application.Current.Dispatcher.InvokeAsync(() => new LoginWindow(_registry, _usernameValidator).ShowDialog()).Task;
        }
    }
}
