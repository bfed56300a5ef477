using Docker.Core.Di;

namespace Docker.Core
{
    [ImplementedBy(typeof(Channel))]
    public interface IChannel
    {
        string Name { get; }

        /// <summary>The appcast.xml URL the update check reads.</summary>
        string EndPoint { get; }

        /// <summary>Where a user downloads the latest build of this channel.</summary>
        string Url { get; }

        bool IsPublicPreview { get; }
    }
}
