/*
 * Returns the id stored in the given file. When the file is missing or empty, it writes a new
 * uppercase GUID there and returns it; existing content is returned untrimmed.
 */
using System;
using System.IO;

namespace Docker.Installer.Analytics
{
    public class TrackingIdCreator : ITrackingIdCreator
    {
        public string ReadOrCreateIdFile(string filename)
        {
            if (File.Exists(filename))
            {
                var id = File.ReadAllText(filename);
                if (!string.IsNullOrEmpty(id))
                {
                    return id;
                }
            }

            var newId = Guid.NewGuid().ToString().ToUpper();
            File.WriteAllText(filename, newId);
            return newId;
        }
    }
}
