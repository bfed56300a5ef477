/*
 * Copies certificates from a source directory under a destination root, writing each one through
 * the caller's delegate.
 */
using Docker.Core.Di;
using System.Security.Principal;

namespace Docker.Backend
{
    [ImplementedBy(typeof(Certd))]
    public interface ICertd
    {
        void Copy(
            string sourceDirectory,
            string rootDestinationPath,
            string portSeparator,
            Certd.WriteDelegate write);
    }
}
