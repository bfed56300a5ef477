using System.Threading.Tasks;
using Docker.ApiServices.UserPrompts;

namespace Docker.WPF
{
    /// <summary>
    /// Unattended runs share nothing on request and show no warning.
    /// </summary>
    public class NoOpPromptShareDirectory : IPromptShareDirectory
    {
        public Task<bool> PromptUserAsync(string drive)
        {
            return Task.FromResult(false);
        }

        public void WarnWslBadPractice(string path)
        {
        }
    }
}
