/*
 * Asks the user to share a drive, and warns about a WSL path.
 */
using System.Threading.Tasks;

namespace Docker.ApiServices.UserPrompts
{
    public interface IPromptShareDirectory
    {
        Task<bool> PromptUserAsync(string drive);

        void WarnWslBadPractice(string path);
    }
}
