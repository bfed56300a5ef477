/*
 * Paired Install and Remove calls, made around VM start and destroy.
 */
using Microsoft.Win32;
using Docker.Core;
using Docker.Core.Di;

namespace Docker.Backend
{
    [ImplementedBy(typeof(HyperVGuids))]
    public interface IHyperVGuids
    {
        void Install();

        void Remove();
    }
}
