/*
 * Declares listing version packs, reading the enabled one, and enabling one by version string.
 */
using Docker.Core.Di;

namespace Docker.ApiServices.VersionPacks
{
    /// <summary>
    /// DI resolves this interface to VersionPacksHelper.
    /// </summary>
    [ImplementedBy(typeof(VersionPacksHelper))]
    public interface IVersionPacksHelper
    {
        System.Threading.Tasks.Task EnableVersionPackAsync(string version);

        VersionPack GetEnabledVersionPack();

        System.Collections.Generic.List<VersionPack> ListVersionPacks();
    }
}
