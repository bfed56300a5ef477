/*
 * Contract, implemented by DockerAnalytics, that asynchronously gathers engine information as a
 * map keyed by IdentityKey.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Docker.Core.Di;

namespace Docker.ApiServices.Analytics
{
    [ImplementedBy(typeof(DockerAnalytics))]
    public interface IDockerAnalytics
    {
        Task<Dictionary<IdentityKey, object>> GetDockerInfoAsync();
    }
}
