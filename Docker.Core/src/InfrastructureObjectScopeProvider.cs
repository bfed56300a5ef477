/*
 * Each factory method wraps a new SimCimScope around the object mapper from the matching SimCim
 * namespace, so every call returns a fresh scope.
 */
using SimCim.Core;

namespace Docker.Core
{
    public class InfrastructureObjectScopeProvider : IInfrastructureObjectScopeProvider
    {
        public IInfrastructureObjectScope CreateRootCimV2() => new SimCimScope(new SimCim.Root.V2.InfrastructureObjectMapper());
        public IInfrastructureObjectScope CreateRootVirtualizationV2() => new SimCimScope(new SimCim.Root.Virtualization.V2.InfrastructureObjectMapper());
        public IInfrastructureObjectScope CreateRootStandardCimV2() => new SimCimScope(new SimCim.Root.StandardCimV2.InfrastructureObjectMapper());
    }
}
