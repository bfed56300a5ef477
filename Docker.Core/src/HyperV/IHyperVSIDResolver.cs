namespace Docker.Core.HyperV;

using System.Security.Principal;

using Docker.Core.Di;

/// <summary>Service to resolve Virtual Machine IDs</summary>
[ImplementedBy(typeof(HyperVSIDResolver))]
public interface IHyperVSIDResolver
{
    /// <summary>Computes the IdentityReference corresponding to the VM ID</summary>
    IdentityReference GetVMIdentity(string vmID);
}

/// <summary>Service to resolve Virtual Machine IDs</summary>
public class HyperVSIDResolver : IHyperVSIDResolver
{
    /// <inheritdoc />
    public IdentityReference GetVMIdentity(string vmID)
    {
        // Hyper-V gives each VM a virtual account named NT VIRTUAL MACHINE\ followed by the VM ID.
        // An NTAccount is not resolved to a SID until it is used.
        return new NTAccount(@"NT VIRTUAL MACHINE\" + vmID);
    }
}
