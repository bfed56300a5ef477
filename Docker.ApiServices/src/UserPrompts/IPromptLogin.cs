/*
 * Opens a login prompt and returns a task to await.
 */
using System.Threading.Tasks;

namespace Docker.ApiServices.UserPrompts
{
    public interface IPromptLogin
    {
        Task OpenAsync();
    }
}
