/*
 * Reports the roaming application-data folder from Paths as the cache directory.
 */
namespace Docker.Core.Features
{
    public class CacheProvider : ICacheProvider
    {
        public string CacheDir()
        {
            return Paths.LocalRoamingApplicationData;
        }
    }
}
