/*
 * Empty version-pack configuration type whose parameterless constructor sets no state.
 */
using Newtonsoft.Json;

namespace Docker.Core.VersionPacks
{
    public class VersionConfig
    {
        public VersionConfig()
        {
        }
    }
}
