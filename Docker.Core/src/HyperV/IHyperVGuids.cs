using Docker.Core.Di;

namespace Docker.Core.HyperV
{
    /// <summary>
    ///     Sets the Hyper-V guids
    /// </summary>
    [ImplementedBy(typeof(HyperVGuids))]
    public interface IHyperVGuids
    {
        /// <summary>
        ///     Sets the Hyper-V guids
        /// </summary>
        void Install();

        /// <summary>
        ///     Removes the Hyper-V guids
        /// </summary>
        void Remove();
    }
}
