/*
 * Converts a stored credential into an HTTP Bearer authorization header whose token is the
 * credential's password field.
 */
using System.Net.Http.Headers;
using Docker.Core;

namespace Docker.ApiServices.Registries
{
    static class CredentialExtensions
    {
        public static AuthenticationHeaderValue AsAuthenticationHeader(this Credential cred)
        {
            return new AuthenticationHeaderValue("Bearer", cred.Password);
        }
    }
}
