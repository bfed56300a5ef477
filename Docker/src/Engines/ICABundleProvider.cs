/*
 * Declares writing the CA bundle from settings, bound to CABundleProvider.
 */
using Docker.Core;
using Docker.Core.Di;

namespace Docker.Engines
{
    [ImplementedBy(typeof(CABundleProvider))]
    public interface ICABundleProvider
    {
        void Write(Settings settings);
    }
}
