namespace Docker.Core.Features
{
    /// <summary>
    /// A Windows feature as the backend API names it. The same type carries a feature flag of the
    /// Go backend, whose on/off state is Enabled.
    /// </summary>
    [System.Serializable]
    public class Feature : WindowsFeature
    {
        public static new readonly Feature HyperV = new Feature(WindowsFeature.HyperV.Name, WindowsFeature.HyperV.Description);
        public static new readonly Feature Containers = new Feature(WindowsFeature.Containers.Name, WindowsFeature.Containers.Description);

        public Feature(string name, string description) : base(name, description)
        {
        }

        public bool Enabled { get; set; }
    }
}
