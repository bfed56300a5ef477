/*
 * Returns a stable tracking id kept in a file: non-empty file text is reused as is, and otherwise
 * a new uppercase GUID is written to the file and returned.
 */
using System;
using System.IO;

namespace CommunityInstaller.Analytics
{
    public class TrackingIdCreator : ITrackingIdCreator
    {
        public string ReadOrCreateIdFile(string filename)
        {
            if (File.Exists(filename))
            {
                var content = File.ReadAllText(filename);
                if (!String.IsNullOrEmpty(content))
                {
                    return content;
                }
            }
            var id = Guid.NewGuid().ToString().ToUpper();
            File.WriteAllText(filename, id);
            return id;
        }
    }
}
