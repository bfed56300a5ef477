using Certd;
using Docker.Core.Di;
using System.Security.Principal;

namespace Docker.Backend
{
    [ImplementedBy(typeof(Certd.Certd))]
    public interface ICertd
    {
        void Copy(
            string sourceDirectory,
            string rootDestinationPath,
            string portSeparator,
            WriteDelegate write);
    }
}
