/*
 * Contract for reading daemon options for a container engine mode, as an object or as JSON text,
 * and saving them.
 */
using Docker.Core;
using Docker.Core.Di;

namespace Docker.ApiServices.DaemonOpts
{
    [ImplementedBy(typeof(DaemonOptionsLoader))]
    public interface IDaemonOptionsLoader
    {
        DaemonOptions Get(ContainerEngineMode mode);
        string GetAsJson(ContainerEngineMode mode);
        void Save(ContainerEngineMode mode, DaemonOptions options);
    }
}
