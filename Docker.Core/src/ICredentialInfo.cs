/*
 * Extracts a Win32Helpers user name and domain from a Credential.
 */
using Docker.Core.Di;
namespace Docker.Core
{
    [ImplementedBy(typeof(CredentialInfo))]
    public interface ICredentialInfo
    {
        Win32Helpers.UserNameAndDomain FromCredential(Credential cred);
    }
}
