/*
 * Returns a tracking id kept in a file. If the file exists and is non-empty, its text is returned
 * unchanged. Otherwise a new upper-case GUID is written to the file, replacing any empty content,
 * and returned.
 */
using System;
using Docker.Core;
using Docker.Core.Di;

namespace Docker.ApiServices.Analytics
{
    [ImplementedBy(typeof(TrackingIdCreator))]
    public interface ITrackingIdCreator
    {
        string ReadOrCreateIdFile(string filename);
    }

    public class TrackingIdCreator : ITrackingIdCreator
    {
        public string ReadOrCreateIdFile(string filename)
        {
            if (System.IO.File.Exists(filename))
            {
                var id = System.IO.File.ReadAllText(filename);
                if (!string.IsNullOrEmpty(id))
                {
                    return id;
                }
            }

            string newId = Guid.NewGuid().ToString().ToUpper();
            System.IO.File.WriteAllText(filename, newId);
            return newId;
        }
    }
}
