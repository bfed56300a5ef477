namespace Docker.Core
{
    public enum ContainerEngineStatus
    {
        Unknown,
        Started,
        Running,
        Failed
    }
}
