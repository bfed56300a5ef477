namespace Docker.Core
{
    /// <summary>
    /// Service IDs of the Hyper-V sockets between the host and the Linux VM. Each follows the
    /// Linux VM socket template: the port in the first eight hex digits, then
    /// FACB-11E6-BD58-64006A7986D3.
    /// </summary>
    public static class KnownGuids
    {
        public const string DockerVpnkitBridge = "0000F3A5-FACB-11E6-BD58-64006A7986D3";
    }
}
