/*
 * Contract for getting, removing and setting registry credentials in a credential store, with
 * remove and set reporting success as a bool.
 */
using Docker.Core;
using Docker.Core.Di;

namespace Docker.ApiServices.ClientConfig
{
    [ImplementedBy(typeof(DockerCredentialExecutableWrapper))]
    public interface IDockerCredentialExecutableWrapper
    {
        Credential GetCredentialFromStore(string registryUrl);
        bool RemoveCredentialFromStore(string url);
        bool SetCredentialInStore(string registryURL, Credential cred);
    }
}
