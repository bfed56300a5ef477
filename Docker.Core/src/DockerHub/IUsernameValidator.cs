/*
 * Declares a single check that accepts or rejects a username, with ImplementedBy naming
 * UsernameValidator.
 */
using Docker.Core.Di;
using Docker.Core.Tracking;

namespace Docker.Core.DockerHub
{
    [ImplementedBy(typeof(UsernameValidator))]
    public interface IUsernameValidator
    {
        bool IsUsernameValid(string username);
    }
}
