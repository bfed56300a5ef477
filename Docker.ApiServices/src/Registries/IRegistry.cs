/*
 * Registry session contract, implemented by DockerHub: automatic or credential login, two-factor
 * verification with retry, logout, credential store change notice, user name, login flag, index
 * URL and auth token.
 */
using System.Threading.Tasks;
using Docker.Core;
using Docker.Core.Di;

namespace Docker.ApiServices.Registries
{
    [ImplementedBy(typeof(DockerHub))]
    public interface IRegistry
    {
        void AutoLogIn();
        Task<RegistryStatus> LogIn(Credential encodedAuth);
        Task<RegistryStatus> Verify2FACodeWithRetry(string code);
        void LogOut();
        Task NotifyCredstoreChangedAsync();
        string UserName { get; }
        bool IsLoggedIn { get; }
        string IndexURL();
        string GetAuthToken();
    }
}
