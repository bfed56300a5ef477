/*
 * Reports the edition name and whether it is enterprise.
 */
using Docker.Core.Di;

namespace Docker.Core
{
    [ImplementedBy(typeof(Edition))]
    public interface IEdition
    {
        string GetEdition();

        bool IsEnterprise();
    }
}
