/*
 * Reads a persisted tracking id from a file, creating one when needed.
 */
namespace Docker.Installer.Analytics
{
    public interface ITrackingIdCreator
    {
        string ReadOrCreateIdFile(string filename);
    }
}
