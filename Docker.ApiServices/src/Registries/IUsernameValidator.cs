/*
 * Checks a user name and returns an error message string for it.
 */
using Docker.ApiServices.DockerHub;
using Docker.Core.Di;

namespace Docker.ApiServices.Registries
{
    [ImplementedBy(typeof(UsernameValidator))]
    public interface IUsernameValidator
    {
        string UsernameError(string username);
    }
}
