/*
 * Outcomes of a mount, separating firewall, block and credential failures from general failure.
 */
namespace Docker.Core.Mounting
{
    public enum MountResult
    {
        Ok,
        Failed,
        FirewallBlocking,
        Blocked,
        InvalidCredentials,
    }
}
