/*
 * Declares a parameterless lifecycle-server exception type for firewall blocking.
 */
namespace Docker.ApiServices
{
    public class BlockedByFirewall : LifecycleServerException
    {
        public BlockedByFirewall() { }
    }
}
