namespace Docker.Core
{
    public enum ContainerEngineStatus
    {
        Unknown,
        Started,
        /// <summary>Another name of Started: the engine answers.</summary>
        Running = Started,
        Failed
    }
}
