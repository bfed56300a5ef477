namespace CommunityInstaller.Analytics
{
    /// <summary>
    ///     Reads the tracking id from a file, or creates and stores a new one.
    /// </summary>
    public interface ITrackingIdCreator
    {
        /// <summary>
        /// The file is both read and written, so its location must be writable.
        /// </summary>
        string ReadOrCreateIdFile(string filename);
    }
}
