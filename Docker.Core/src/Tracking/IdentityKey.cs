/*
 * Lists the trait keys that Identify accepts in its dictionary.
 */
using System;

namespace Docker.Core.Tracking
{
    /// <summary>
    /// Members are numbered from zero in declaration order, so Username is 0. Reordering them
    /// changes every later value.
    /// </summary>
    public enum IdentityKey
    {
        Username,
        Architecture,
        Commit,
        Edition_type,
        Graphdriver,
        Kernel,
        Os,
        Os_type,
        Version,
        Is_experimental,
        Isolation,
        Live_restore,
        Swarm_status,
        Containers,
        Images,
        Images_oses,
        Images_archs,
        Images_oses_archs,
    }
}
