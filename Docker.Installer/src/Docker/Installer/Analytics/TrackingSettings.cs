using System;
using System.IO;
using Docker.Installer.Stubs;

namespace Docker.Installer.Analytics
{
    /// <summary>
    /// The installation's tracking identifier, kept in the .trackid file of the roaming data
    /// folder (one of the files an uninstall keeps). Read on first use.
    /// </summary>
    public class TrackingSettings : ITrackingIdProvider
    {
        private readonly Lazy<string> _id;

        public TrackingSettings(ITrackingIdCreator trackingIdCreator)
        {
            _id = new Lazy<string>(() => trackingIdCreator.ReadOrCreateIdFile(Path.Combine(Paths.LocalRoamingApplicationData, ".trackid")));
        }

        public string Id => _id.Value;
    }
}
