using Docker.Core.Di;

namespace Docker.Core
{
    [ImplementedBy(typeof(EnterpriseConfigurationFileLoader))]
    public interface IEnterpriseConfigurationFileLoader
    {
        /// <summary>
        /// The admin settings, or null when there are none to apply.
        /// </summary>
        EnterpriseConfigurationFile Get();
    }
}
