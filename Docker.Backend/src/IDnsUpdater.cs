/*
 * Contract for refreshing hosts entries and for returning system hosts lines patched with the
 * given bindings.
 */
using System.Collections.Concurrent;
using System.IO.MemoryMappedFiles;
using System.Security.AccessControl;
using System.Security.Principal;
using Docker.Core;
using Docker.Core.Di;

namespace Docker.Backend
{
    [ImplementedBy(typeof(DnsUpdater))]
    public interface IDnsUpdater
    {
        bool UpdateHosts();

        string[] PatchSystemHosts(string[] systemHosts, string[] bindings);
    }
}
