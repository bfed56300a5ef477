/*
 * Creates and deletes one registry key per Services entry under GuestCommunicationServices in
 * HKLM, each key named by the service GUID and holding an ElementName value. Install creates any
 * missing keys and overwrites the name.
 */
namespace Docker.Core.HyperV;

using Microsoft.Win32;

/// <summary>
///     Registers the Hyper-V socket services of the VM, so the host may listen on them
/// </summary>
public class HyperVGuids : IHyperVGuids
{
    private const string GuestCommunicationServices = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Virtualization\GuestCommunicationServices";

    private static readonly (string Guid, string Name)[] Services =
    {
        (KnownGuids.DockerVpnkitBridge, "Docker VPNKit bridge"),
    };

    /// <inheritdoc />
    public void Install()
    {
        using var services = Registry.LocalMachine.CreateSubKey(GuestCommunicationServices);
        foreach (var (guid, name) in Services)
        {
            using var service = services.CreateSubKey(guid);
            service.SetValue("ElementName", name);
        }
    }

    /// <inheritdoc />
    public void Remove()
    {
        using var services = Registry.LocalMachine.OpenSubKey(GuestCommunicationServices, true);
        foreach (var (guid, _) in Services)
        {
            // A missing GUID key is not an error because of the false argument, and when the
            // parent key was never created the null-conditional skips every deletion.
            services?.DeleteSubKeyTree(guid, false);
        }
    }
}
