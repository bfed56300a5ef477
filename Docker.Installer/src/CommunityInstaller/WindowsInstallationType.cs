/*
 * Classifies a Windows installation as client or server, or as unknown when neither applies.
 */
namespace CommunityInstaller
{
    public enum WindowsInstallationType
    {
        Client,
        Server,
        Unknown
    }
}
