/*
 * Re-reads an object's CIM instance from the fixed root/virtualization/v2 namespace through its
 * own session and returns a new T connected to the same scope.
 */
namespace Docker.Core.HyperV
{
    using Microsoft.Management.Infrastructure;

    using SimCim.Core;

    internal static class InfrastructureObjectExtensions
    {
        public static T Refresh<T>(this T obj)
            where T : IInfrastructureObject, new()
        {
            var instance = obj.InfrastuctureObjectScope.CimSession.GetInstance("root/virtualization/v2", obj.InnerCimInstance);
            var newObj = new T();
            newObj.Connect(obj.InfrastuctureObjectScope, instance);
            return newObj;
        }
    }
}
