namespace Docker.Core
{
    /// <summary>
    /// The release channel the build was made for, named in componentsVersion.json; every channel but
    /// "stable" is a public preview.
    /// </summary>
    public class Channel : IChannel
    {
        private const string UpdateServer = "https://desktop.example";

        public Channel(IComponentVersions componentVersions)
        {
            Name = string.IsNullOrEmpty(componentVersions.Channel) ? "stable" : componentVersions.Channel;
        }

        public string Name { get; }

        public string EndPoint => $"{UpdateServer}/{Name}/appcast.xml";

        public string Url => $"{UpdateServer}/{Name}/installer.exe";

        public bool IsPublicPreview => Name != "stable";
    }
}
