using Docker.Core.Di;
using SimCim.Core;

namespace Docker.Core
{
    [ImplementedBy(typeof(InfrastructureObjectScopeProvider))]
    public interface IInfrastructureObjectScopeProvider
    {
        IInfrastructureObjectScope CreateRootCimV2();

        IInfrastructureObjectScope CreateRootVirtualizationV2();
    }
}
