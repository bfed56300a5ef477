using System.Threading.Tasks;
using Docker.ApiServices.UserPrompts;

namespace Docker.WPF.Registries
{
    /// <summary>
    /// Unattended runs show no sign-in window.
    /// </summary>
    public class NoOpPromptLogin : IPromptLogin
    {
        private readonly ILogger _logger = new Logger(typeof(NoOpPromptLogin));

        public Task OpenAsync()
        {
            _logger.Info("No login prompt in an unattended run.");
            // Completes at once, so a caller awaiting the prompt carries on with no user input.
            return Task.CompletedTask;
        }
    }
}
