namespace Docker.Core
{
    public enum ContainerEngineMode
    {
        Linux,
        Windows,
        Unknown,
        Default,
        /// <summary>Another name of the Linux engine.</summary>
        Posix = Linux
    }
}
