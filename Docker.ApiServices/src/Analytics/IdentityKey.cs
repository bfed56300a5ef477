/*
 * Keys for engine and image facts. IAnalytics.Identify takes maps keyed by these values, and
 * IDockerAnalytics.GetDockerInfoAsync returns them.
 */
namespace Docker.ApiServices.Analytics
{
    public enum IdentityKey
    {
        Architecture,
        Commit,
        Edition_type,
        Graphdriver,
        Kernel,
        Docker_os,
        Os_type,
        Version,
        Is_experimental,
        Isolation,
        Live_restore,
        Swarm_status,
        Containers,
        Running_containers,
        Images,
        Images_oses,
        Images_archs,
        Images_oses_archs,
    }
}
