/*
 * Contract for reading the installed Compose version as a string; its attribute names ComposeCmd
 * as the implementation.
 */
using Docker.Core;

namespace Docker.ApiServices.Compose
{
    [Core.Di.ImplementedBy(typeof(ComposeCmd))]
    public interface IComposeCmd
    {
        string GetComposeVersion();
    }
}
