/*
 * Abstracts the cache directory lookup, naming CacheProvider as the implementation.
 */
using Docker.Core.Di;

namespace Docker.Core.Features
{
    [ImplementedBy(typeof(CacheProvider))]
    public interface ICacheProvider
    {
        string CacheDir();
    }
}
