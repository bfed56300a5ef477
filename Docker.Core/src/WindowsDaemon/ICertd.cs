/*
 * Declares a single Copy operation that receives a caller-supplied Certd.WriteDelegate; the
 * interface carries ImplementedBy pointing at Certd.
 */
using Docker.Core.Di;

namespace Docker.Core.WindowsDaemon
{
    [ImplementedBy(typeof(Certd))]
    public interface ICertd
    {
        void Copy(string sourceDirectory, string rootDestinationPath, string portSeparator, Certd.WriteDelegate write);
    }
}
