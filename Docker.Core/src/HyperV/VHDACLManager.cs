/*
 * Resets a VHD file's access list so that only three identities hold rights. LocalSystem and the
 * current user get full control, and the VM's virtual machine account, resolved from its ID, gets
 * data and attribute access. Inheritance is cut off, every existing rule is removed from the
 * in-memory descriptor, and the three rules are added. The result is then written back in one
 * call.
 */
namespace Docker.Core.HyperV;

using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

using Docker.Core.Di;

using SimCim.Core;
using SimCim.Root.V2;

/// <summary>Sets the right permissions on VHD</summary>
[ImplementedBy(typeof(VHDACLManager))]
public interface IVHDACLManager
{
    /// <summary>Sets the right permissions on VHD</summary>
    void SetVHDACLs(string path, string vmID);
}

/// <summary>Sets the right permissions on VHD</summary>
public class VHDACLManager : IVHDACLManager
{
    private readonly IHyperVSIDResolver _hyperVSIDResolver;

    /// <summary>Constructs an instance</summary>
    public VHDACLManager(IHyperVSIDResolver hyperVSIDResolver)
    {
        _hyperVSIDResolver = hyperVSIDResolver;
    }

    /// <inheritdoc />
    public void SetVHDACLs(string path, string vmID)
    {
        var vmIdentity = _hyperVSIDResolver.GetVMIdentity(vmID);

        var fileSecurity = File.GetAccessControl(path);
        // Blocks inheritance and, with the second argument false, drops inherited rules instead of
        // copying them as explicit ones.
        fileSecurity.SetAccessRuleProtection(true, false);
        var rules = fileSecurity.GetAccessRules(true, true, typeof(SecurityIdentifier));
        foreach (FileSystemAccessRule x in rules)
        {
            fileSecurity.RemoveAccessRule(x);
        }

        fileSecurity.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            FileSystemRights.FullControl,
            AccessControlType.Allow));
        fileSecurity.AddAccessRule(new FileSystemAccessRule(
            WindowsIdentity.GetCurrent().User,
            FileSystemRights.FullControl,
            AccessControlType.Allow));
        // The VM account can read, write, append and execute data and handle attributes, but gets
        // no delete, ownership or permission-change rights.
        fileSecurity.AddAccessRule(new FileSystemAccessRule(vmIdentity,
            FileSystemRights.ReadData | FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes | FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes | FileSystemRights.ReadPermissions,
            AccessControlType.Allow));
        // Nothing reaches the file until this call.
        File.SetAccessControl(path, fileSecurity);
    }
}
