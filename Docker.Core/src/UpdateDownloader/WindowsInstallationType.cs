/*
 * Enumerates Windows installation kinds, with Unknown available when neither Client nor Server
 * applies.
 */
namespace Docker.Core.UpdateDownloader
{
    public enum WindowsInstallationType
    {
        Client,
        Server,
        Unknown
    };
}
