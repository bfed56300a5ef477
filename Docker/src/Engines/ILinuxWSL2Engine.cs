using Docker.ApiServices.StateMachines;

namespace Docker.Engines
{
    /// <summary>
    /// The Linux containers engine in the WSL 2 distros.
    /// </summary>
    public interface ILinuxWSL2Engine : IContainerEngine
    {
    }
}
